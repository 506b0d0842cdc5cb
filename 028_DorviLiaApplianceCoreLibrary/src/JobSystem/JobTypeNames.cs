/*
 * Maps job types to the fixed lowercase string names used for them. GetJobType is the only way in.
 * The table is built once, when the class is first used, and is only read afterwards.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.JobSystem
{
    public static class JobTypeNames
    {
        /// <summary>
        /// The names are written out, not derived from the enum: they are lowercase and a NOTUSED_
        /// prefix is dropped, so JobType.NOTUSED_GetSynergySensors maps to "getsynergysensors". A
        /// new JobType member needs its own entry here before it can be looked up.
        /// </summary>
        private static Dictionary<JobType, string> _jobTypesMapping = new Dictionary<JobType, string>()
        {
            {JobType.CalendarServerTest, "calendarservertest" },
            {JobType.GetRooms, "getrooms" },
            {JobType.GetJoinLicense, "getjoinlicense" },
            {JobType.NOTUSED_GetThingsWebSensors, "getthingswebsensors" },
            {JobType.GetSoftwareUpdateInfo, "getsoftwareupdateinfo" },
            {JobType.UpdateAppliance, "updateappliance" },
            {JobType.VerifyCertificate, "verifycertificate" },
            {JobType.Logbundle, "logbundle" },
            {JobType.LiveLog, "livelog" },
            {JobType.ServiceList, "servicelist" },
            {JobType.RoomEndpointCsvImport, "roomendpointcsvimport" },
            {JobType.TriggerCalendarResync, "triggercalendarresync" },
            {JobType.CiscoConfigurationValues, "ciscoconfigurationvalues" },
            {JobType.SendNotification, "sendnotification" },
            {JobType.WebexAuth, "webexauth" },
            {JobType.GetWebexDevices, "getwebexdevices" },
            {JobType.CalendarClean, "calendarclean" },
            {JobType.GetApplicaneRoles, "getapplianceroles" },
            {JobType.PhonebookCsvImport, "phonebookcsvimport" },
            {JobType.fedRAMPWebexCreateApplication, "fedrampwebexcreateapplication" },
            {JobType.ChangeApplianceType, "changeappliancetype" },
            {JobType.WebexActivateIntegration, "webexactivateintegration" },
            {JobType.ConnectionTestAll, "connectiontestall" },
            {JobType.WebexDeviceCapabilityTest, "webexdevicecapabilitytest" },
            {JobType.NOTUSED_GetSynergySensors, "getsynergysensors" },
            {JobType.GetApplianceLicense, "getappliancelicense" },
            {JobType.ExtendMeeting, "extendmeeting" },
            {JobType.GetMaxMeetingExtensionTime, "getmaxmeetingextensiontime" },
            {JobType.ShareMeetingDetails, "sharemeetingdetails" },
            {JobType.SetDebugMode, "setdebugmode" },
            {JobType.GatewayConnectionTest, "gatewayconnectiontest" },
            {JobType.UpgradeSuiteContainer, "upgradesuitecontainer" },
            {JobType.UpgradeSuiteContainerPart2, "upgradesuitecontainerpart2" },
            {JobType.PolyConnectionTest, "polyconnectiontest" },
            {JobType.GetCalendarGroups, "getcalendargroups" },
        };

        /// <summary>
        /// Uses the dictionary indexer, so GetJobType(JobType.LiveLog) returns "livelog", while a
        /// JobType with no entry throws KeyNotFoundException instead of returning null.
        /// </summary>
        public static string GetJobType(JobType jobType)
        {
            return _jobTypesMapping[jobType];
        }
    }
}
