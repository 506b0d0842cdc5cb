using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorviLia.Appliance.Core.Library.JobSystem
{
    /// <summary>
    /// Wraps a job with its status. StringEnumConverter makes Newtonsoft write Status as its name,
    /// such as "inprogress", not as a number.
    /// </summary>
    public class JobResponse
    {

        /// <summary>
        /// Enum representing job status
        /// </summary>
        public enum JobStatus
        {
            /// <summary>
            /// With the string converter, these lowercase names are the serialized values. Renaming
            /// a member changes the JSON it reads and writes.
            /// </summary>
            waiting,
            taken,
            inprogress,
            done,
            error,
            timedout
        }

        /// <summary>
        /// Contains the original job
        /// </summary>
        public Job Job { get; set; }

        /// <summary>
        /// Contains the current job status
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public JobStatus Status { get; set; }

        /// <summary>
        /// String containing a loading status response
        /// </summary>
        public string LoadingStatus { get; set; }
    }
}
