/*
 * Numbers matching rule types, each with a Description attribute that mostly repeats the member
 * name.
 */
using System.ComponentModel;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching;

public enum MatchingruleEnum
{
    [Description("Skype_URI_in_Headers")]
    Skype_URI_in_Headers = 0,
    [Description("Skype_URI_in_Body")]
    Skype_URI_in_Body = 1,
    [Description("Regex_Rule")]
    Regex_Rule = 2,
    [Description("Teams_URI_in_Headers")]
    Teams_URI_in_Headers = 3,
    [Description("Teams_URI_in_Body")]
    Teams_URI_in_Body = 4,
    [Description("Hangout_Meet")]
    Hangout_Meet = 5,
    [Description("Skype_URI_in_Body_Limited")]
    Skype_URI_in_Body_Limited = 6,
    [Description("Teams_URI_in_Body_Limited")]
    Teams_URI_in_Body_Limited = 7,
    /// <summary>
    /// The numbers skip 9 and 14, so values are set by hand and a new member needs an unused
    /// number, not simply the next in order.
    /// </summary>
    [Description("Join_Internal")]
    Join_Internal = 8,
    [Description("Zoom_in_header")]
    Zoom_in_header = 10,
    [Description("Zoom_in_body")]
    Zoom_in_body = 11,
    [Description("Webex_in_header")]
    Webex_in_header = 12,
    [Description("Webex_in_body")]
    Webex_in_body = 13,
    [Description("OneTimeVmr_uriPattern")]
    OneTimeVmr_uriPattern = 15,
    [Description("PreProvisionedVmr_uriPattern")]
    PreProvisionedVmr_uriPattern = 16,
    /// <summary>
    /// The description differs from the name here, as it does for GoogleHangoutMeet_fromApi and
    /// Chime_in_body, so a lookup by description text and a lookup by member name give different
    /// strings.
    /// </summary>
    [Description("GoogleHangoutMeet")]
    GoogleHangoutMeet_fromEntrypoints = 17,
    [Description("BlueJeans_in_body")]
    BlueJeans_in_body = 18,
    [Description("GoogleHangoutMeetApi")]
    GoogleHangoutMeet_fromApi = 19,
    [Description("ChimeURI_in_body")]
    Chime_in_body = 20,
    [Description("FaceTime_in_body")]
    FaceTime_in_body = 22,
    /// <summary>
    /// Unclassified, declared after this member, is 21, so declaration order does not follow the
    /// numbers.
    /// </summary>
    [Description("SipGeneric")]
    SipGeneric = 23,
    /// <summary>
    /// RULE: unclassified
    /// </summary>
    [Description("Unclassified")]
    Unclassified = 21
}
