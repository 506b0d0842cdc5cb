/*
 * Reads gateway call activity rows through Dapper and returns every call that has no end time,
 * plus every call whose end time is on or after now minus the given span.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.Database;

public class MeetingControlRepository(IDbConnectionFactory dbConnectionFactory) : IMeetingControlRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory = dbConnectionFactory;

    public async Task<List<GatewayCallActivity>> GetOngoingCallsessionsOrRecentlyStarted(TimeSpan includeCallsEndedWithinLast)
    {
        // Returns ongoing calls and calls that ended within the given time span
        var cutoffTime = DateTimeOffset.UtcNow - includeCallsEndedWithinLast;

        // The connection is disposed when the method returns, after the rows have been read.
        using var connection = _dbConnectionFactory.GetDbConnection();
        var results = await connection.QueryAsync<GatewayCallActivity>(
        """
            SELECT CreatedAt_utc, ModifiedAt_utc, Id, TenantId, GatewayCallId, Caller, DialedUri, DialedUriRaw, MeetingTypeIdentifier, MeetingURL, MeetingId, MeetingPassword, InitiatedAt, ActualStartAt,  ActualEndAt, SessionId, EndReason, Mediahostname, UsedCommonDialUri, EndpointDisplayName, CallDetails, DualScreen, ConnectGo
              FROM synergyconnect.gatewaycallactivity
             WHERE ActualEndAt IS NULL
               OR  ActualEndAt >= @cutoffTime 
            """, new
        {
            cutoffTime
        });

        // Copies the query results into a new list.
        return [.. results];
    }
}
