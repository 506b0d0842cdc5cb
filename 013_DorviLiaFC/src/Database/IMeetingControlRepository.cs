/*
 * Returns gateway call activity for ongoing call sessions and for those that ended within the
 * given time window.
 */
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.Database;

public interface IMeetingControlRepository
{
    Task<List<GatewayCallActivity>> GetOngoingCallsessionsOrRecentlyStarted(TimeSpan includeCallsEndedWithinLast);
}
