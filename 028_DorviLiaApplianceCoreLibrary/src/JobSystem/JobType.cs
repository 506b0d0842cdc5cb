namespace DorviLia.Appliance.Core.Library.JobSystem;

/// <summary>
/// Numbers are explicit. NOTUSED_ members keep their slot so 4, 11 and 26 are never reused. Give
/// new types a number above 36.
/// </summary>
public enum JobType
{
    CalendarServerTest = 1,
    GetRooms = 2,
    GetJoinLicense = 3,
    NOTUSED_GetThingsWebSensors = 4,
    GetSoftwareUpdateInfo = 5,
    UpdateAppliance = 6,
    VerifyCertificate = 7,
    Logbundle = 8,
    LiveLog = 9,
    ServiceList = 10,
    NOTUSED_ExternalJoinImport = 11,
    RoomEndpointCsvImport = 12,
    TriggerCalendarResync = 13,
    CiscoConfigurationValues = 14,
    SendNotification = 15,
    WebexAuth = 16,
    GetWebexDevices = 17,
    CalendarClean = 18,
    GetApplicaneRoles = 19,
    PhonebookCsvImport = 20,
    fedRAMPWebexCreateApplication = 21,
    ChangeApplianceType = 22,
    WebexActivateIntegration = 23,
    ConnectionTestAll = 24,
    WebexDeviceCapabilityTest = 25,
    NOTUSED_GetSynergySensors = 26,
    GetApplianceLicense = 27,
    ExtendMeeting = 28,
    GetMaxMeetingExtensionTime = 29,
    ShareMeetingDetails = 30,
    SetDebugMode = 31,
    GatewayConnectionTest = 32,
    UpgradeSuiteContainer = 33,
    UpgradeSuiteContainerPart2 = 34,
    PolyConnectionTest = 35,
    GetCalendarGroups = 36,
}
