/*
 * Stands in for the calendar provider with a fixed in-memory room list that is built once. Each
 * lookup is answered after a short delay, so callers still see asynchronous behaviour without any
 * remote fetch.
 */
using DorviLia.Config.Library.Models;
using DorviLia.ConfigV2.Helpers;

namespace DorviLia.ConfigV2.Mocks;

public class CalendarProviderMock : ICalendarProvider
{
    private static readonly List<JoinAvailableRoom> _fixedCalendarList;

    /// <summary>
    /// The static constructor runs once per process, so every instance shares the same 31 rooms: 25
    /// numbered conference rooms plus six named ones.
    /// </summary>
    static CalendarProviderMock()
    {
        var rooms = new List<JoinAvailableRoom>();

        // Add conference rooms
        rooms.AddRange(Enumerable.Range(1, 25).Select(i => new JoinAvailableRoom
        {
            Name = $"Mock Conference Room {i}",
            Address = $"conference-room-{i}@mock.example.com"
        }));

        rooms.Add(new JoinAvailableRoom
        {
            Name = "Boardroom Oslo",
            Address = "boardroom.oslo@example.com"
        });

        rooms.Add(new JoinAvailableRoom
        {
            Name = "Huddle Bergen",
            Address = "huddle.bergen@example.com"
        });

        rooms.Add(new JoinAvailableRoom
        {
            Name = "Training Room",
            Address = "training.room@example.com"
        });

        rooms.Add(new JoinAvailableRoom
        {
            Name = "Cisco Direct Room",
            Address = "cisco.direct@example.com"
        });

        rooms.Add(new JoinAvailableRoom
        {
            Name = "Poly Conference Room",
            Address = "poly.conference@example.com"
        });

        rooms.Add(new JoinAvailableRoom
        {
            Name = "Poly Huddle Room",
            Address = "poly.huddle@example.com"
        });

        _fixedCalendarList = rooms;
    }

    public async Task<List<JoinAvailableRoom>> GetCalendars(IProgress<string> progress, bool forceRefresh = false, string? filter = null)
    {
        // The 200 ms pause applies to every call, filtered or not. Progress is never reported, and
        // forceRefresh has no effect here.
        await Task.Delay(TimeSpan.FromMilliseconds(200));

        if (!string.IsNullOrWhiteSpace(filter))
        {
            // A filter matches case-insensitively on either name or address. For example, "poly"
            // returns the two rooms whose names start with it, and "mock" returns all 25 numbered
            // rooms through their names and addresses.
            return _fixedCalendarList.Where(room =>
                room.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                room.Address.Contains(filter, StringComparison.OrdinalIgnoreCase)
            ).ToList();
        }

        // Without a filter, the shared static list itself is returned, not a copy, so a caller
        // that modifies it changes what every later call sees.
        return _fixedCalendarList;
    }
}
