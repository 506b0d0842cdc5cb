/*
 * Turns video system events into StatusData records, keyed by the system id, and hands them to
 * StatusDataManager.UpdateStatus. One method takes any event type and value. The other fixes the
 * type to the OBTP-success key and stores the outcome as lowercase text.
 */
using System;
using System.Data;
using Dapper;
using DorviLia.Appliance.Core.Library.Keys;

using DorviLia.Appliance.Core.Library.StatusUpdating;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class VideoSystemStatusRepository
    {
        private readonly StatusDataManager _statusDataManager;

        public VideoSystemStatusRepository(StatusDataManager statusDataManager)
        {
            _statusDataManager = statusDataManager;
        }

        public void SetStatus(string videoSystemId, string eventtype, string eventvalue, string message)
        {
            var statusData = new StatusData() {EventKey = videoSystemId, EventType = eventtype, EventValue = eventvalue, EventMessage = message };
            _statusDataManager.UpdateStatus(statusData);
        }

        /// <summary>
        /// The alias parameter is not used when building the record.
        /// successful.ToString().ToLower() gives the string "true" or "false".
        /// </summary>
        public void SetObtpStatus(string videoSystemId, string videoSystemAlias, bool successful, string obtpStatusMessage)
        {
            var statusData = new StatusData() 
            { 
                EventKey = videoSystemId, EventType = EndpointHealthCheckKeys.ObtpSuccess, 
                EventValue = successful.ToString().ToLower(), EventMessage = obtpStatusMessage 
            };
            _statusDataManager.UpdateStatus(statusData);
        }
    }

    public class VideoSystemStatus
    {
        public string VideoSystemId { get; set; }
        public DateTime LastObtpTime { get; set; }
        public bool LastObtpSuccessful { get; set; }
    }
}
