using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.JobSystem;

namespace DorviLia.Config.Library.Models.Connections
{
    /// <summary>
    /// This is a thin wrapper around the jobresponse to make it more typesafe/nicer to use.
    /// Only allows someone to query the webex devices from the Job stored in the DB.
    /// </summary>
    /// <seealso cref="DorviLia.Appliance.Core.Library.JobSystem.JobResponse" />
    public class WebexDevicesJobResponse : JobResponse
    {

        /// <summary>
        /// Gets the devices.
        /// </summary>
        /// <value>
        /// The devices.
        /// </value>
        public List<VideoSystemVM> WebexDevices 
        { 
            get
            {
                if (Job == null || string.IsNullOrEmpty(Job.JobResult))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<List<VideoSystemVM>>(Job.JobResult);
            }
        }
    }
}
