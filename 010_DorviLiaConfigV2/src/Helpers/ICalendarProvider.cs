/*
 * Returns the joinable room calendars, with progress text, an optional filter and a flag to force
 * a refresh.
 */
using DorviLia.Config.Library.Models;

namespace DorviLia.ConfigV2.Helpers;

public interface ICalendarProvider
{
    Task<List<JoinAvailableRoom>> GetCalendars(IProgress<string> progress, bool forceRefresh = false, string? filter = null);
}
