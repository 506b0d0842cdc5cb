/*
 * Declares fetching calendar meetings between two times, and image bytes for an email address.
 */
namespace DorviLia.ConnectWebSites.Models
{
    public interface IGraphCalendarMeetingsFetcher
    {
        Task<List<DorviliaCalendarMeetingInfo>> GetMeetingsAsync(DateTimeOffset fromTime, DateTimeOffset toTime);
        Task<byte[]> GetImageFromGraph(string emailAddress);
    }
}
