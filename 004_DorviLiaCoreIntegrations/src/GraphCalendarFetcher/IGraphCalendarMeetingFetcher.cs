/*
 * Contract for fetching updated Graph calendar events for a list of calendars. Results are pushed
 * into a thread-safe queue supplied by the caller. It also exposes a count of fetched meetings and
 * a settable Paused flag.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph.Models;

namespace DorviLia.Core.Integrations.GraphCalendarFetcher;

public interface IGraphCalendarMeetingFetcher
{
    public int MeetingsFetched { get; }
    public bool Paused { get; set; }

    public Task GetUpdatedMeetings(List<CalendarUpdateParameters> calendars,
        ConcurrentQueue<CalendarUpdate<Event>> calendarUpdatesQueue, CancellationToken cancellationToken);

}
