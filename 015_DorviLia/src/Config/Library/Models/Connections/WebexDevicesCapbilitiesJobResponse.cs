using Newtonsoft.Json;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.JobSystem;
namespace DorviLia.Config.Library.Models.Connections
{
    /// <summary>
    /// This is a thin wrapper around the jobresponse to make it more typesafe/nicer to use.
    /// Only allows someone to query the webex device capabilities from the Job stored in the DB.
    /// </summary>
    public class WebexDevicesCapbilitiesJobResponse : JobResponse
    {
        /// <summary>
        /// Gets the device capabilities.
        /// </summary>
        /// <value>
        /// The device capabilities.
        /// </value>
        public Dictionary<string, bool> WebexDeviceCapabilities
        {
            get
            {
                if (Job == null || string.IsNullOrEmpty(Job.JobResult))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<Dictionary<string, bool>>(Job.JobResult);
            }
        }
    }
}
