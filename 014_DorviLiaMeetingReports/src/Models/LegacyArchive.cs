/*
 * Holds one row of the legacy archive table as Dapper reads it. Content is the JSON text that the
 * worker deserializes, and Modified is the date that the incremental fetch filters and advances
 * on.
 */
using System;

namespace DorviLia.MeetingReports.Models
{
    public class LegacyArchive
    {
        public string? Fullpath { get; set; }
        public string? Location { get; set; }
        public string? Content { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string? Hash { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
