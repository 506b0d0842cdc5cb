/*
 * Mutable fields with defaults of 20, 16 and 1048576 (1 MiB) that callers can overwrite.
 */
namespace DorviLia.Core.Integrations.GraphCalendarFetcher
{
    public class GraphCalendarMeetingFetcherOptions
    {
        public int BatchSize = 20;
        public int ConcurrentBatches = 16;
        public int MaxMeetingBodySizeBytes = 1048576;
    }
}
