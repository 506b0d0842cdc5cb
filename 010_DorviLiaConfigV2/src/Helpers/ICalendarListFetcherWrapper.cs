/*
 * Fetches the joinable room calendars, reporting text progress, with an optional filter.
 */
using DorviLia.Config.Library.Models;

namespace DorviLia.ConfigV2.Helpers;

public interface ICalendarListFetcherWrapper
{
    Task<List<JoinAvailableRoom>> FetchCalendarList(IProgress<string> progress, string? filter = null);
}
