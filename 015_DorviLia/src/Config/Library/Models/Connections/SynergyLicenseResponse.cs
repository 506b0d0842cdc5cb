using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.DalroTra.Models;

namespace DorviLia.Config.Library.Models.Connections
{
    /// <summary>
    /// This is a thin wrapper around the jobresponse to make it more typesafe/nicer to use.
    /// Used by the job that queries the gatsby service
    /// </summary>
    public class SynergyLicenseResponse : JobResponse
    {
        /// <summary>
        /// Convenience property to give you a ready-to-use SynergyLicense rather than requiring pain and conversion
        /// </summary>
        public SynergyLicense License
        {
            get
            {
                if (Job == null || string.IsNullOrEmpty(Job.JobResult))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<SynergyLicense>(Job.JobResult);
            }
        }
    }
}
