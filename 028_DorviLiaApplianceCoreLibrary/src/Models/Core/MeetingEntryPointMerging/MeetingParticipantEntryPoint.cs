/*
 * Holds one meeting entry point as seen by one participant alias, where a null or empty alias
 * marks the merged truth item. It is filled from a MeetingEntrypoint, with Unclassified entries
 * that carry no data recast as LocalMeeting. IsTruth, HasVideoInfo, IsMeetingtypeSomething and
 * MakeCloneAsTruth give EntryPointMerge its tests and copies. HasChanges compares content, while
 * the comparer class matches items by meeting id and alias.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DorviLia.Appliance.Core.Library.Models.Core.MeetingEntryPointMerging
{
    [System.Diagnostics.DebuggerDisplay("{participantalias} - {uri} - {url} - {basicmeetingtype}")]
    public class MeetingParticipantEntryPoint : ICloneable
    {
        /// <summary>
        /// A shared instance of the comparer below, which matches items by meeting id and
        /// case-insensitive alias.
        /// </summary>
        public static IEqualityComparer<MeetingParticipantEntryPoint> MeetingParticipantEntryPointComparer = new MeetingParticipantEntryPointComparer();

        /// <summary>
        /// When loading the MemberEntrypoints this constructor will be used, and the entrypoints will be populated in a seperate call.
        /// </summary>
        public MeetingParticipantEntryPoint()
        {

        }

        /// <summary>
        /// Example: an Unclassified entry whose seven URI, id, password and token fields are all
        /// blank or whitespace is stored as LocalMeeting. If any of those fields has text,
        /// Unclassified is kept.
        /// </summary>
        public MeetingParticipantEntryPoint(MeetingEntrypoint coreMeetingentrypoint, Guid coreMeetingId, string joinParticipantAlias)
        {
            this.meeting_autoid = coreMeetingId;
            this.participantalias = joinParticipantAlias;
            this.uri = coreMeetingentrypoint.VideoConferenceUri;
            this.videoconferenceid = coreMeetingentrypoint.VideoConferenceId;
            this.videoconferencepassword = coreMeetingentrypoint.VideoConferencePassword;
            this.url = coreMeetingentrypoint.MeetingUrl;
            this.meetingid = coreMeetingentrypoint.MeetingId;
            this.meetingpassword = coreMeetingentrypoint.MeetingPassword;
            this.dorviliatokenuri = coreMeetingentrypoint.DorviliatokenUri;
            this.basicmeetingtype = (coreMeetingentrypoint.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.Unclassified && !HasAnyVideoOrTokenData(coreMeetingentrypoint))
                ? Basicmeetingtype.BasicmeetingtypeEnum.LocalMeeting
                : coreMeetingentrypoint.Basicmeetingtype;
            this.additionaldata = coreMeetingentrypoint.AdditionalData;
        }

        /// <summary>
        /// Whitespace-only values count as absent here.
        /// </summary>
        private static bool HasAnyVideoOrTokenData(MeetingEntrypoint coreMeetingentrypoint)
        {
            return !string.IsNullOrWhiteSpace(coreMeetingentrypoint.VideoConferenceUri)
                || !string.IsNullOrWhiteSpace(coreMeetingentrypoint.VideoConferenceId)
                || !string.IsNullOrWhiteSpace(coreMeetingentrypoint.VideoConferencePassword)
                || !string.IsNullOrWhiteSpace(coreMeetingentrypoint.MeetingUrl)
                || !string.IsNullOrWhiteSpace(coreMeetingentrypoint.MeetingId)
                || !string.IsNullOrWhiteSpace(coreMeetingentrypoint.MeetingPassword)
                || !string.IsNullOrWhiteSpace(coreMeetingentrypoint.DorviliatokenUri);
        }

        public Guid meeting_autoid { get; set; }
        public string participantalias { get; set; }
        public string uri { get; set; }
        public string videoconferenceid { get; set; }
        public string videoconferencepassword { get; set; }
        public string url { get; set; }
        public string meetingid { get; set; }
        public string meetingpassword { get; set; }
        public string dorviliatokenuri { get; set; }
        public Basicmeetingtype.BasicmeetingtypeEnum basicmeetingtype { get; set; }
        public string additionaldata { get; set; }

        /// <summary>
        /// Alias given to truth clones. IsTruth also accepts a null alias.
        /// </summary>
        public static string MeetingTruthParticipantAlias = string.Empty;

        public bool IsTruth
        {
            get
            {
                return string.IsNullOrEmpty(this.participantalias);
            }
        }

        /// <summary>
        /// The url and dorviliatokenuri fields are not considered, so an item holding only a token
        /// URI reports false, which is the case WasDorviliatokenMerge looks for.
        /// </summary>
        public bool HasVideoInfo
        {
            get
            {
                return !string.IsNullOrEmpty(this.uri)
                    || !string.IsNullOrEmpty(this.meetingid)
                    || !string.IsNullOrEmpty(this.meetingpassword)
                    || !string.IsNullOrEmpty(this.uri)
                    || !string.IsNullOrEmpty(this.videoconferenceid)
                    || !string.IsNullOrEmpty(this.videoconferencepassword);
            }
        }

        /// <summary>
        /// MemberwiseClone copies every property value, and then only the alias is cleared, which
        /// makes the copy a truth item.
        /// </summary>
        public MeetingParticipantEntryPoint MakeCloneAsTruth()
        {
            MeetingParticipantEntryPoint result = (MeetingParticipantEntryPoint)this.Clone();
            result.participantalias = MeetingTruthParticipantAlias;
            return result;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Two nulls count as unchanged, and one null counts as changed. Otherwise the type and
        /// seven string fields are compared ordinally, while alias, meeting id and additionaldata
        /// are ignored.
        /// </summary>
        public static bool HasChanges(MeetingParticipantEntryPoint x, MeetingParticipantEntryPoint y)
        {
            if (x == null && y != null || x != null && y == null)
            {
                return true;
            }

            if (x == null && y == null)
            {
                return false;
            }

            if (x.basicmeetingtype != y.basicmeetingtype
                || x.dorviliatokenuri != y.dorviliatokenuri
                || x.url != y.url
                || x.meetingid != y.meetingid
                || x.meetingpassword != y.meetingpassword
                || x.uri != y.uri
                || x.videoconferenceid != y.videoconferenceid
                || x.videoconferencepassword != y.videoconferencepassword)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Classified means any meeting type other than the four listed, so LocalMeeting counts as
        /// unclassified.
        /// </summary>
        public bool IsMeetingtypeSomething
        {
            get
            {
                bool isMeetingTypeClassified = basicmeetingtype switch
                {
                    Basicmeetingtype.BasicmeetingtypeEnum.UNKNOWN_VALUE or
                    Basicmeetingtype.BasicmeetingtypeEnum.NOT_SET or
                    Basicmeetingtype.BasicmeetingtypeEnum.LocalMeeting or
                    Basicmeetingtype.BasicmeetingtypeEnum.Unclassified => false,
                    _ => true,
                };

                return isMeetingTypeClassified;
            }
        }
    }

    /// <summary>
    /// Identifies an item by meeting id plus alias, ignoring case in the alias and ignoring all
    /// content fields.
    /// </summary>
    public class MeetingParticipantEntryPointComparer : IEqualityComparer<MeetingParticipantEntryPoint>
    {
        public bool Equals(MeetingParticipantEntryPoint x, MeetingParticipantEntryPoint y)
        {
            return x.meeting_autoid == y.meeting_autoid
                && string.Equals(x.participantalias, y.participantalias, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(MeetingParticipantEntryPoint obj)
        {
            HashCode hash = new HashCode();
            hash.Add(obj.meeting_autoid);
            // The alias is hashed with the same case-insensitive comparer that Equals uses, so
            // items that compare equal also hash equal.
            hash.Add(obj.participantalias, StringComparer.OrdinalIgnoreCase);

            return hash.ToHashCode();
        }
    }
}
