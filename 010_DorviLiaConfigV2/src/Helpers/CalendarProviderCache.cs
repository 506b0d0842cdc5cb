using DorviLia.Config.Library.Models;

namespace DorviLia.ConfigV2.Helpers;

/// <summary>
/// Provides a cached version of the room list to avoid repeated fetching from Office365.
/// The cache is populated on first request and expires after 10 minutes.
/// This is important since each request opens a new page and would otherwise refresh the office365 data each time, which can take >10 seconds for large lists.
/// </summary>
public class CalendarProviderCache : ICalendarProvider
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    private ICalendarListFetcherWrapper _calendarFetcher;

    private List<JoinAvailableRoom>? _roomList;
    private DateTimeOffset _lastFetchedTime;

    public CalendarProviderCache(ICalendarListFetcherWrapper calendarFetcher)
    {
        _calendarFetcher = calendarFetcher;
        _lastFetchedTime = DateTimeOffset.MinValue;
    }

    public async Task<List<JoinAvailableRoom>> GetCalendars(IProgress<string> progress, bool forceRefresh = false, string? filter = null)
    {
        // If a filter is provided, we bypass the cache to get the specific filtered results.
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // Filtered results neither read nor replace the cached list.
            return await _calendarFetcher.FetchCalendarList(progress, filter);
        }

        // Refetches when forced, when nothing is cached, or when the list is older than 10
        // minutes. Starting from MinValue makes the first call always fetch.
        if (forceRefresh || _roomList is null || _lastFetchedTime.Add(CacheDuration) < DateTimeOffset.UtcNow)
        {
            _roomList = await _calendarFetcher.FetchCalendarList(progress, null);
            _lastFetchedTime = DateTimeOffset.UtcNow;
        }

        // Callers receive the cached list instance itself, shared across calls until the next
        // refetch.
        return _roomList;
    }
}
