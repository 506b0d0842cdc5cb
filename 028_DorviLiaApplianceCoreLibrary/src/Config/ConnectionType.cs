/*
 * Names connection kinds with explicit values that have gaps: 6, 7 and 10 to 12 are unnamed.
 * UNSELECTED is 0, so it is the default value of an unassigned field.
 */
namespace DorviLia.Appliance.Core.Library.Config
{
    public enum ConnectionType
    {
        UNSELECTED = 0,
        EWS = 1,
        GOOGLE = 2,
        GRAPH = 3,
        PEXIP_MCU = 4,
        CISCO_CMS = 5,
        CISCO_TMS = 8,
        THINGSWEB_SENSORS = 9,
        CISCO_VCS = 13,
        CISCO_WEBEX = 14,
        CISCO_FEDRAMP_WEBEX = 15,
        GATEWAY = 16,
        CISCO_WEBEX_V2 = 17,
        CISCO_WEBEX_MANIFEST = 18,
        CISCO_FEDRAMP_MANIFEST = 19,
        US_GOV_L4_GRAPH = 20,
        US_GOV_L5_DOD_GRAPH = 21,
        GOOGLE_USER_ACCOUNT = 22

    }
}
