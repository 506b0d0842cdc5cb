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
            timedout,

            // Names that the job manager (004) and its callers (002, 006) use for the same states.
            // They share the values above, so the JSON may carry either name for a state; reading
            // accepts every name.
            Started = waiting,
            NotStarted = waiting,
            Pending = waiting,
            New = waiting,
            InProgress = inprogress,
            Running = inprogress,
            Completed = done,
            Complete = done,
            CompleteInError = error,
            Failed = error,
            TimedOut = timedout,
            Timeout = timedout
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
