using System;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.JobSystem
{
    /// <summary>
    /// The Job class represent a job in the job queue
    /// </summary>
    public class Job
    {
        /// <summary>
        /// A unique job identifier generated in the JobController upon creation of job.
        /// </summary>
        public int JobId { get; set; }
        
        /// <summary>
        /// The job type represents the type of job made. Valid types are listed in the static class JobType
        /// </summary>
        public string JobType { get; set; }

        /// <summary>
        /// The UTC timetamp of when the job was added to the job queue
        /// </summary>
        public DateTime Added { get; set; }

        /// <summary>
        /// The current jobstate of the job. Valid states are listed in the static class JobState.
        /// </summary>
        public string JobState { get; set; }

        /// <summary>
        /// Result/Status from a job - Check JobStatus for valid states
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// The Payload contains all the request data that the service is to process.
        /// </summary>
        public string PayLoad { get; set; }

        /// <summary>
        /// Contains the result of a done or error job.
        /// </summary>
        public string JobResult { get; set; }

        /// <summary>
        /// An ID for the server that requested the job.
        /// </summary>
        public string MachineId { get; set; }
    }
}
