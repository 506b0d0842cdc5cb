using DorviLia.Appliance.Core.Library.Database;
using DorviLia.SMS.Library.Models;

using Microsoft.Extensions.Caching.Memory;
using DorviLia.Appliance.Core.Library.Models.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using static DorviLia.Appliance.Core.Library.Keys.EndpointStatusKeys;
namespace DorviLia.SMS.Library;

/// <summary>
/// Answers reachability questions from one cached snapshot of the whole endpoint status table. Only
/// C_series and RoomOs endpoints get a state; every other type reads as UNKNOWN or as not recently
/// unreachable.
/// </summary>
public class EndpointStateHelper : IEndpointStateHelper
{
    private readonly IEndpointStatusRepository _endpointStatusRepository;
    private readonly IMemoryCache _memoryCache;

    public EndpointStateHelper(IEndpointStatusRepository endpointStatusRepository, IMemoryCache memoryCache)
    {
        _endpointStatusRepository = endpointStatusRepository;
        _memoryCache = memoryCache;
    }

    private bool CanEndpointHaveStatusValues(EndpointHardware endpoint)
    {
        return endpoint.EndpointType == EndpointType.C_series || endpoint.EndpointType == EndpointType.RoomOs;
    }

    internal List<EndpointStatusRow> GetAllStatusValues
    {
        get
        {
            // One cache entry holds every status row for every endpoint. The same list instance
            // goes to all callers until it expires, so the list must not be modified.
            var cacheKey = "GetAllStatusValues";
            if (!_memoryCache.TryGetValue(cacheKey, out List<EndpointStatusRow> cachedEntry))
            {
                cachedEntry = _endpointStatusRepository.GetAllStatusValues();

                // The expiry is absolute, not sliding, so the table is re-read at most once per 30
                // seconds. A status written in the meantime stays invisible until then.
                var cacheEntryOptions = new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(TimeSpan.FromSeconds(30));

                _memoryCache.Set(cacheKey, cachedEntry, cacheEntryOptions);
            }

            return cachedEntry;
        }
    }

    /// <summary>
    /// Gets the endpoint's connectivity state as reported by the Endpoint tracking table.
    /// Note that even though non-tracked endpoint hardware can have a connectivity state,
    /// this class does not return any known value for those cases.
    /// </summary>
    /// <param name="endpoint"></param>
    /// <returns></returns>
    public EndpointConnectivityState GetEndpointConnectivityState(EndpointHardware endpoint)
    {
        if (!CanEndpointHaveStatusValues(endpoint))
        {
            return EndpointConnectivityState.UNKNOWN;
        }

        // If this endpoint has never been seen before, then we can't report a connectivity state.
        if (!GetAllStatusValues.Any(e => e.VideosystemId == endpoint.VideoSystemId))
        {
            return EndpointConnectivityState.UNKNOWN;
        }

        // The endpoint as been tracked. Test it's connectivity status
        // If the connected status is false, regardless of what the table says about it being connected or not before it's not connected now
        var statuses = GetAllStatusValues
            .Where(e => e.VideosystemId == endpoint.VideoSystemId)
            .ToList();

        // The False test runs first, so an endpoint with both a "False" and a "True" Connected row
        // reads as UNREACHABLE. Values must match bool.ToString() exactly, so only "True" and
        // "False" in that case count; anything else falls through to UNKNOWN.
        if (statuses
            .Any(v => v.StatusName == Connected && v.StatusValue == false.ToString()))
        {
            return EndpointConnectivityState.UNREACHABLE;
        }

        if (statuses
            .Any(v => v.StatusName == Connected && v.StatusValue == true.ToString()))
        {
            return EndpointConnectivityState.REACHABLE;
        }
        return EndpointConnectivityState.UNKNOWN; // connected status ain't got no connected status
    }

    /// <summary>
    /// Special case where endpoint can be both offline AND available.
    /// This check will require you to expose the number of minutes in the past
    /// you deem the meeting unreachable.
    /// e.g. Was this endpoint not connected at any point 5 minutes in the past?
    /// </summary>
    /// <param name="endpoint"></param>
    /// <param name="minutesInThePast"></param>
    /// <returns></returns>
    public bool WasUnreachableRecently(EndpointHardware endpoint, TimeSpan minutesInThePast)
    {
        if (!CanEndpointHaveStatusValues(endpoint))
        {
            return false;
        }

        // If reachable right now, then no. We do not even need to check the records in the DB.
        var currentState = GetEndpointConnectivityState(endpoint);
        // Only UNREACHABLE goes on to the time-window check.
        if (currentState == EndpointConnectivityState.REACHABLE || currentState == EndpointConnectivityState.UNKNOWN)
        {
            return false;
        }
        // If unreachable at the moment, we check to see if we have one record of this endpoint being reachable
        // In the time window we are concerned with
        // Which mean at ANY point in the past five minutes was this endpoint connected
        var statuses = GetAllStatusValues
            .Where(e => e.VideosystemId == endpoint.VideoSystemId)
            .ToList();

        // This is the window start. For example, a span of 5 minutes at 12:00 UTC gives 11:55, and
        // a row updated exactly at 11:55 is excluded.
        var ommissionWindow = DateTime.UtcNow.Subtract(minutesInThePast);

        // If there is at least 1 record that is unreachable in this window, then we mark unreachable
        if (statuses
            .Any(v => v.VideosystemId == endpoint.VideoSystemId && v.StatusName == Connected && v.StatusValue == false.ToString() && v.DateUpdated > ommissionWindow))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the last date time (in UTC) this endpoint was unreachable.
    /// Returns null if not.
    /// </summary>
    /// <param name="endpoint"></param>
    /// <returns></returns>
    public DateTime? GetLastConnectionDateTime(EndpointHardware endpoint)
    {
        // If this endpoint has never been seen before, then we can't report a connectivity state.
        if (!GetAllStatusValues.Any(e => e.VideosystemId == endpoint.VideoSystemId))
        {
            // Null also comes back below when rows exist but none has Connected set to "False".
            // FirstOrDefault takes the first such row in snapshot order, not the newest by date.
            return null;
        }

        // The endpoint as been tracked. Get the date and time it was disconnected
        return GetAllStatusValues
            .FirstOrDefault(v => v.VideosystemId == endpoint.VideoSystemId && v.StatusName == Connected && v.StatusValue == false.ToString())?.DateUpdated.ToUniversalTime();
    }

    /// <summary>
    /// Always returns a new list, empty when nothing matches. The status name must match exactly,
    /// case included.
    /// </summary>
    public List<EndpointStatusRow> GetStatusValues(EndpointHardware endpoint, string endpointStatusKey)
    {
        return GetAllStatusValues.Any(e => e.VideosystemId == endpoint.VideoSystemId && e.StatusName == endpointStatusKey) ?
            GetAllStatusValues.Where(e => e.VideosystemId == endpoint.VideoSystemId && e.StatusName == endpointStatusKey)
            .ToList() : [];

    }

    /// <summary>
    /// Disrupts the obtp thread. Use this function when you expect that you need to refresh a specific endpoints information
    /// </summary>
    /// <param name="endpoint"></param>
    public void MarkEndpointOffline(EndpointHardware endpoint)
    {
        var statuses = new Dictionary<string, string>() { { Connected, false.ToString() } };
        // Writes only the Connected status, as "False". The cached snapshot is not cleared, so the
        // reads above can return the old state for up to 30 seconds.
        _endpointStatusRepository.UpdateStatusValues(endpoint.VideoSystemId, statuses);
    }
}
