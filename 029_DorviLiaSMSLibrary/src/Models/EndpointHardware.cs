/*
 * Holds per-video-system connection and feature settings that Newtonsoft.Json reads and writes,
 * plus a set of macro flags and an unbooking policy model. EndpointHardware links to its owning
 * Endpoint only through VideoSystemId. That property is kept out of JSON, so it must be set in
 * code before GetEndpoint or GetAlias can find a match. VideosystemMacros combines single macro
 * flags into summary properties. The password helpers hand the stored SystemPassword to
 * EncryptionHelper and leave the property itself unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Models.Core;

namespace DorviLia.SMS.Library.Models
{
    public class EndpointHardware
    {
        public string SystemIPAddress { get; set; } = null!;

        public string SystemUsername { get; set; } = null!;

        public string SystemPassword { get; set; } = null!;

        public string SerialNumber { get; set; } = null!;

        public string Location { get; set; } = null!;

        public bool https { get; set; }

        /// <summary>
        /// Excluded from JSON, so it stays null after deserialization until code assigns it;
        /// GetEndpoint matches on this value.
        /// </summary>
        [JsonIgnore] public string VideoSystemId { get; set; } = null!;

        /// <summary>
        /// Neither written to nor read from JSON, so only code sets it.
        /// </summary>
        [JsonIgnore] public string RoomAddress { get; set; } = null!;

        [Obsolete]
        public VideoSystemConnectivityOrder ConnectivityOrder { get; set; } = new();

        [JsonProperty("connectivityPreferences")]
        public List<ConnectivityType> ConnectivityPreferences { get; set; } = new();
        public bool UseRoomSeriesAsSensor { get; set; }

        public bool TrackIpAddressChanges { get; set; }

        public bool PreferSpark { get; set; }

        public string SoftwareVersion { get; set; } = null!;

        public string WebexDeviceId { get; set; } = null!;

        public string Protocol { get; set; } = null!;

        /// <summary>
        /// With Populate, a JSON object that lacks this key gets "TC". An instance built with new
        /// in code still starts as null, because the attribute does not set the initializer.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue("TC")]
        public string SoftwareType { get; set; } = null!;

        /// <summary>
        /// A missing key in JSON becomes NotSet, and SupportsMacros treats NotSet as having no
        /// macro support.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(EndpointType.NotSet)]
        public EndpointType EndpointType { get; set; }

        public bool polycom { get; set; }

        [JsonProperty("videosystemMacros")]
        public VideosystemMacros VideosystemMacros { get; set; } = new();

        public string DialOutURI { get; set; } = null!;
        public bool obtp { get; set; }

        public List<Basicmeetingtype.BasicmeetingtypeEnum> ObtpExclusions { get; set; } = new();

        public bool lastConnectionState { get; set; }

        public bool ErrorMessageSentToAdmin { get; set; }
        public bool InsertPolycomTokens { get; set; }
        public bool EwsButtonFetchEnabled { get; set; }
        public bool InsertHybridCalendar { get; set; }

        /// <summary>
        /// Only C_series and RoomOs return true; NotSet and every other type return false.
        /// </summary>
        public bool SupportsMacros()
        {
            return EndpointType is EndpointType.C_series or EndpointType.RoomOs;
        }

        /// <summary>
        /// Returns the first endpoint, in list order, that owns a video system with this
        /// VideoSystemId, or null when none does. The list is scanned once by Any and again by
        /// First.
        /// </summary>
        public Endpoint GetEndpoint(List<Endpoint> endpoints)
        {
            Endpoint endpoint = null;

            if (endpoints.Any(e => e.VideoSystems.Any(v => v.VideoSystemId == VideoSystemId)))
            {
                endpoint = endpoints.First(e => e.VideoSystems.Any(v => v.VideoSystemId == VideoSystemId));
            }

            return endpoint;
        }

        /// <summary>
        /// When no endpoint matches, callers get an empty string instead of null.
        /// </summary>
        public string GetAlias(List<Endpoint> endpoints)
        {
            var endpoint = GetEndpoint(endpoints);

            if (endpoint is null) return string.Empty;

            return endpoint.Alias;
        }

        /// <summary>
        /// Passes the current SystemPassword to EncryptionHelper.tryEncrypt and returns the result
        /// without storing it.
        /// </summary>
        public string? GetSystemPasswordEncrypted()
        {
            return EncryptionHelper.tryEncrypt(SystemPassword);
        }

        /// <summary>
        /// Passes the current SystemPassword to EncryptionHelper.tryDecrypt and returns the result
        /// without storing it.
        /// </summary>
        public string? GetSystemPasswordCleartext()
        {
            return EncryptionHelper.tryDecrypt(SystemPassword);
        }
    }

    public class VideosystemMacros
    {
        [JsonProperty("inRoomBooking")] public bool InRoomBooking { get; set; }

        [JsonProperty("autoDial")] public bool AutoDial { get; set; }

        [JsonProperty("connectControl")] public bool ConnectControl { get; set; }

        [JsonProperty("joinById")] public bool JoinById { get; set; }

        [JsonProperty("sipB2BUserAgent")] public bool SipB2BUserAgent { get; set; }

        /// <summary>
        /// The JSON key dualScreens binds to ScreenMirroring, and HasMacros counts this flag.
        /// </summary>
        [JsonProperty("dualScreens")] public bool ScreenMirroring { get; set; }

        [JsonProperty("connectDualScreenFeature")] public bool ConnectDualScreenFeature { get; set; }

        [JsonProperty("connectAlwaysDualScreenFeature")] public bool ConnectAlwaysDualScreenFeature { get; set; }

        [JsonProperty("goMacro")] public bool GoMacro { get; set; } = false;

        public bool JoinByIdPwdTeams { get; set; } = false;
        public bool JoinByIdPwdGoogle { get; set; } = false;
        public bool JoinByIdPwdZoom { get; set; } = false;
        /// <summary>
        /// True as soon as any one provider flag is set, e.g. only JoinByIdPwdZoom on gives true.
        /// </summary>
        public bool JoinByIdPwd => JoinByIdPwdTeams || JoinByIdPwdGoogle || JoinByIdPwdZoom;

        /// <summary>
        /// SipB2BUserAgent and both dual-screen feature flags are not counted, so a system with
        /// only those set reports false.
        /// </summary>
        public bool HasMacros => InRoomBooking || AutoDial || ConnectControl || JoinById || ScreenMirroring || GoMacro || JoinByIdPwd;
    }

    public class UnbookingPolicy
    {
        public bool UnbookInactiveRooms { get; set; } = false;
        public bool SendUnbookWarningToOrganizer { get; set; } = false;
        public int UnbookConditionWaitForRejectMinutes { get; set; }
        public int UnbookConditionPeopleCountWindowMinutes { get; set; }
        /// <summary>
        /// Stored as a double, unlike the minute settings around it, which are ints.
        /// </summary>
        public double UnbookConditionPeopleCountThreshold { get; set; }
        public int UnbookConditionMinimumMeetingDurationMinutes { get; set; }

        public bool IsDefaultPolicy { get; set; } = false;
        public string PolicyId { get; set; } = null!;
    }
}
