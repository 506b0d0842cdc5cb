/*
 * Answers whether a tenant's device with a given SIP URI is marked for lobby auto-admit, using one
 * existence query on synergyconnect.devices.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.FC.Library.Database;

public class LobbyEnabledDevicesRepository : ILobbyEnabledDevicesRepository
{
    private IDbConnectionFactory _dbConnectionFactory;
    public LobbyEnabledDevicesRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }
    public async Task<bool> IsTrustedEndpointUri(string tenantId, string endpointUri)
    {
        // A missing tenant throws, but a blank endpoint URI returns false without a database call.
        if (string.IsNullOrWhiteSpace(tenantId)) throw new ArgumentNullException(nameof(tenantId));
        if (string.IsNullOrWhiteSpace(endpointUri)) return false;

        using var db = _dbConnectionFactory.GetDbConnection();

        // EXISTS always yields exactly one boolean row, which QuerySingleAsync needs. The URI is
        // compared as given.
        const string sql = @"SELECT EXISTS (
  SELECT 1
  FROM synergyconnect.devices
  WHERE tenantid = @tenantId
    AND sipuri = @endpointUri
    AND lobbyautoadmit = true
);";

        return await db.QuerySingleAsync<bool>(sql, new {tenantId, endpointUri});
    }
}
