/*
 * Maps meeting platforms to the string identifiers used by Connect and answers which features each
 * platform supports. FromBasicMeetingType turns a BasicmeetingtypeEnum value into an identifier
 * and folds AmazonChime, CiscoWebex and SipGeneric into SipToSip. The private lists act as feature
 * sets that the Is/Supports methods look up. Lookups against the string lists ignore case, while
 * IsTeamsMeeting(string) needs the exact identifier text.
 */
#nullable enable
using DorviLia.Appliance.Core.Library.Models.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Connect
{
    public static class ConnectMeetingTypeIdentifier
    {
        public const string GoogleMeet = "GoogleMeet";
        public const string FaceTime = "FaceTime";
        public const string ConnectGo = "ConnectGo";
        public const string MicrosoftTeams = "Teams";
        public const string MicrosoftTeamsPersonal = "TeamsPersonal";
        public const string Zoom = "Zoom";
        public const string OVI = "OVI";

        /// <summary>
        /// 'sip to sip' is used as a way to connect to our phone system and dial into an audio bridge hosted in chime, webex and other conference services
        /// </summary>
        public const string SipToSip = "SipToSip";

        /// <summary>
        /// SipToSip is not in this list, so a SipToSip identifier fails IsValidForProvisioning.
        /// </summary>
        private static readonly List<string> _supportedMeetingTypesForProvisioning = [FaceTime, GoogleMeet, MicrosoftTeams, MicrosoftTeamsPersonal, Zoom, OVI];
        private static readonly List<string> _supportedMeetingTypesForGoMeetingControls = [MicrosoftTeams, MicrosoftTeamsPersonal, GoogleMeet, Zoom];
        /// <summary>
        /// Holds only the Teams identifier, so TeamsPersonal does not qualify for the lobby bot.
        /// </summary>
        private static readonly List<string> _supportedMeetingTypesForLobbyBot = [MicrosoftTeams];
        private static readonly List<Basicmeetingtype.BasicmeetingtypeEnum> _supportedMeetingTypesInConnect = [
                Basicmeetingtype.BasicmeetingtypeEnum.FaceTime
                , Basicmeetingtype.BasicmeetingtypeEnum.GoogleMeet
                , Basicmeetingtype.BasicmeetingtypeEnum.MSTeams
                , Basicmeetingtype.BasicmeetingtypeEnum.MSTeamsPersonal
                , Basicmeetingtype.BasicmeetingtypeEnum.Zoom
                , Basicmeetingtype.BasicmeetingtypeEnum.OVI];

        /// <summary>
        /// Differs from the Connect list: it adds AmazonChime, CiscoWebex and SipGeneric, which map
        /// to SipToSip, and it leaves out OVI.
        /// </summary>
        private static readonly List<Basicmeetingtype.BasicmeetingtypeEnum> _supportedMeetingTypesInQuickConnect = [
                Basicmeetingtype.BasicmeetingtypeEnum.AmazonChime
                , Basicmeetingtype.BasicmeetingtypeEnum.CiscoWebex
                , Basicmeetingtype.BasicmeetingtypeEnum.FaceTime
                , Basicmeetingtype.BasicmeetingtypeEnum.GoogleMeet
                , Basicmeetingtype.BasicmeetingtypeEnum.MSTeams
                , Basicmeetingtype.BasicmeetingtypeEnum.MSTeamsPersonal
                , Basicmeetingtype.BasicmeetingtypeEnum.SipGeneric
                , Basicmeetingtype.BasicmeetingtypeEnum.Zoom];

        /// <summary>
        /// Every member of the Connect and QuickConnect lists has a case here, so any value that
        /// passes either check converts. Any other enum member throws ArgumentException.
        /// </summary>
        public static string FromBasicMeetingType(Basicmeetingtype.BasicmeetingtypeEnum basicMeetingType)
            => basicMeetingType switch
            {
                Basicmeetingtype.BasicmeetingtypeEnum.AmazonChime => SipToSip,
                Basicmeetingtype.BasicmeetingtypeEnum.CiscoWebex => SipToSip,
                Basicmeetingtype.BasicmeetingtypeEnum.FaceTime => FaceTime,
                Basicmeetingtype.BasicmeetingtypeEnum.GoogleMeet => GoogleMeet,
                Basicmeetingtype.BasicmeetingtypeEnum.MSTeams => MicrosoftTeams,
                Basicmeetingtype.BasicmeetingtypeEnum.MSTeamsPersonal => MicrosoftTeamsPersonal,
                Basicmeetingtype.BasicmeetingtypeEnum.SipGeneric => SipToSip,
                Basicmeetingtype.BasicmeetingtypeEnum.Zoom => Zoom,
                Basicmeetingtype.BasicmeetingtypeEnum.OVI => OVI,
                _ => throw new ArgumentException($"Meeting type {basicMeetingType} not supported by CONNECT")
            };

        public static bool IsValidForProvisioning(string type) => _supportedMeetingTypesForProvisioning.Contains(type, StringComparer.OrdinalIgnoreCase);
        public static bool IsSupportedByConnect(Basicmeetingtype.BasicmeetingtypeEnum? type)
        {
            // A null type returns false instead of reaching the list.
            if (!type.HasValue)
                return false;

            try
            {
                return _supportedMeetingTypesInConnect.Contains(type.Value);
            }
            catch
            {
                return false;
            }
        }
        public static bool IsSupportedByQuickConnect(Basicmeetingtype.BasicmeetingtypeEnum? type)
        {
            if (!type.HasValue)
                return false;

            try
            {
                return _supportedMeetingTypesInQuickConnect.Contains(type.Value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Comparison ignores case, so "zoom" and "ZOOM" both match Zoom.
        /// </summary>
        public static bool SupportsGoMeetingControls(string meetingType) => _supportedMeetingTypesForGoMeetingControls.Contains(meetingType, StringComparer.OrdinalIgnoreCase);
        public static bool IsSupportedByLobbyBot(string meetingType) => _supportedMeetingTypesForLobbyBot.Contains(meetingType, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null or any non-Teams member gives false.
        /// </summary>
        public static bool IsTeamsMeeting(Basicmeetingtype.BasicmeetingtypeEnum? type)
            => type is Basicmeetingtype.BasicmeetingtypeEnum.MSTeams or Basicmeetingtype.BasicmeetingtypeEnum.MSTeamsPersonal;
        /// <summary>
        /// This is an exact, case-sensitive match: "teams" returns false here, although the list
        /// checks above accept it.
        /// </summary>
        public static bool IsTeamsMeeting(string meetingType) => meetingType is MicrosoftTeams or MicrosoftTeamsPersonal;

        public static bool TryGetTypeFromJoinByIdAndPasswordMeeting(string meetingType, out string? meetingTypeIdentifier)
        {
            // The input is trimmed and lowercased first, so " Zoom " yields Zoom and true. Null
            // input, or a name such as "msteams", leaves the identifier null and returns false.
            // Only these three platforms are recognised.
            meetingTypeIdentifier = meetingType?.Trim().ToLowerInvariant() switch
            {
                "teams" => MicrosoftTeams,
                "zoom" => Zoom,
                "googlemeet" => GoogleMeet,
                _ => null
            };

            return meetingTypeIdentifier != null;
        }
    }
}
