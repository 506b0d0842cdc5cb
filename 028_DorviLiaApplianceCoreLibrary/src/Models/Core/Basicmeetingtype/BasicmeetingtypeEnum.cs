/*
 * Numbers meeting types, then maps many further names onto those same numbers.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

public enum BasicmeetingtypeEnum
{
    /// <summary>
    /// A new or unassigned field of this enum holds 0, so it reads as NOT_SET rather than
    /// UNKNOWN_VALUE.
    /// </summary>
    UNKNOWN_VALUE = -1, // temporary value when meeting type has not been identified
    NOT_SET = 0, // temporary value when meeting type has not been identified

    LocalMeeting = 1,

    OneTimeVMR = 2,

    PreProvisionedVMR = 3,

    StaticVMR = 4,

    MSSkype = 5,

    MSTeams = 6,

    Zoom = 7,

    BlueJeans = 8,

    GoogleMeet = 9,

    CiscoWebex = 10,

    RegEx = 11,
    
    Unclassified = 12,

    MSTeamsPersonal = 13,

    AmazonChime = 14,

    FaceTime = 15,

    SipGeneric = 16,

    OVI = 17,

    Premise = 18,

    DorviLiaFreeToken = 19,

    DorviLiaPremiumToken = 20,

    // Other names that 029 uses for the types above. They share the numbers, which are what the
    // database stores.
    UNKNOWN = UNKNOWN_VALUE,
    /// <summary>
    /// Because these names share numbers, ToString or Enum.GetName on a shared value may return any
    /// one of its names, so code that saves or compares names should use the number instead. A
    /// switch cannot list two names of one value, because duplicate case labels do not compile. For
    /// example, Sipuri, VMR and OneTimeVMR are all 2, so only one of them can appear as a case.
    /// </summary>
    NEGATIVEONE = UNKNOWN_VALUE,
    ZERO = NOT_SET,
    ONE = LocalMeeting,
    NoURIMeeting = LocalMeeting,
    TWO = OneTimeVMR,
    VMR = OneTimeVMR,
    SpecificVMRURIMeeting = OneTimeVMR,
    PhysicalMeeting = OneTimeVMR,
    Sipuri = OneTimeVMR,
    vmrPoolUriType = OneTimeVMR,
    WebexHybridCall = OneTimeVMR,
    GlobalMeeting = OneTimeVMR,
    THREE = PreProvisionedVMR,
    PREPROVISIONED_VMR = PreProvisionedVMR,
    VMRMeeting = PreProvisionedVMR,
    HybridMeeting = PreProvisionedVMR,
    Interoperabilitysystem = PreProvisionedVMR,
    MCUUriType = PreProvisionedVMR,
    RealGlobalMeeting = PreProvisionedVMR,
    SKYPE = MSSkype,
    Skype = MSSkype,
    SKYPEBUSINESS = MSSkype,
    SKYPETEL_NO = MSSkype,
    TeamsDualHome = MSSkype,
    MICROSOFT = MSTeams,
    Teams = MSTeams,
    MICROSOFT_ZOOM = MSTeamsPersonal,
    TeamsInterop = MSTeamsPersonal,
    ZOOM = Zoom,
    BlueJeansNoEPM = BlueJeans,
    GOOGLE = GoogleMeet,
    GOOGLEMEET = GoogleMeet,
    Googlemeeting = GoogleMeet,
    Meet = GoogleMeet,
    WEBEXMEETING = CiscoWebex,
    Webex = CiscoWebex,
    WebEx = CiscoWebex,
    StaticWebex = CiscoWebex,
    StaticH323Webex = CiscoWebex,
    Custom = RegEx,
}
