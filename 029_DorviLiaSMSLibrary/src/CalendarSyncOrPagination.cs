/*
 * Carries a sync cookie and a next-page token side by side as two string properties.
 */
namespace DorviLia.SMS.Library
{
    public class CalendarSyncOrPagination
    {
        public string SyncCookie { get; set; }
        public string NextPageToken { get; set; }
    }
}
