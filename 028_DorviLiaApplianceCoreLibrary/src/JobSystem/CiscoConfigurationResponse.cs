/*
 * Exposes the JSON result of a job as a typed Cisco configuration, made of an HTTP feedback slot
 * flag and a list of warnings.
 */
using DorviLia.Appliance.Core.Library.JobSystem;

using Newtonsoft.Json;

using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.JobSystem
{
    public class CiscoConfigurationResponse : JobResponse
    {
        public CiscoConfigurationResponse()
        {
        }

        public CiscoConfiguration Configuration
        {
            get
            {
                // Returns null instead of throwing when there is no job or no result, and parses
                // JobResult again on every read, so each access yields a new object.
                if (this.Job == null || string.IsNullOrEmpty(this.Job.JobResult))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<CiscoConfiguration>(this.Job.JobResult);
            }
        }
        
    }

    public class CiscoConfiguration
    {
        public bool HasHttpFeedbackSlots { get; set; }

        public List<string> Warnings { get; set; } = new List<string>();
    }
}
