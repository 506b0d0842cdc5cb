/*
 * Parameters for a log bundle job: a time limit and its unit as strings, plus a list of service
 * names.
 */
using System.Collections.Generic;

#nullable disable 

namespace DorviLia.Appliance.Core.Library.Models.JobSystem
{
    public class LogBundlePayload
    {
        public string timeLimit { get; set; }

        public string timeUnit { get; set; }
        public List<string> services { get; set; }
    }

  
}
