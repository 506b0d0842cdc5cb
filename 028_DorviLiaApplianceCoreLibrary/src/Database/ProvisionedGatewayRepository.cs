/*
 * Stores and looks up provisioned gateways in the synergyjoin.gateways table, by id, by uri or by
 * scheduled meeting id. Every method opens its own connection from the injected factory and
 * disposes it before returning, so calls share no connection state. Upsert is the only method that
 * adds or changes rows, and Delete removes a row by id.
 */
using System.Data.Common;
using Dapper;
using DorviLia.Appliance.Core.Library.Models.Phonebooks;

namespace DorviLia.Appliance.Core.Library.Database;

public class ProvisionedGatewayRepository : IProvisionedGatewayRepository
{
    private readonly IDbConnectionFactory dbConnectionFactory;

    public ProvisionedGatewayRepository(IDbConnectionFactory dbConnectionFactory)
    {
        this.dbConnectionFactory = dbConnectionFactory;
    }

    public void Upsert(ProvisionedGateway provisionedGateway)
    {
        // A row whose id already exists is overwritten in every column, so any null property on
        // the object replaces the stored value with null.
        var sql =
            @"
                INSERT INTO synergyjoin.gateways (id, cloudid, uri, commondialuri, starttime, endtime, meetingid, meetingurl, scheduledmeetingid, videosystemaddress)
                VALUES (@id, @cloudid, @uri, @commondialuri, @starttime, @endtime, @meetingid, @meetingurl, @scheduledmeetingid, @videosystemaddress)
                ON CONFLICT (id) DO UPDATE
                SET cloudid = excluded.cloudid, uri = excluded.uri, commondialuri = excluded.commondialuri, starttime = excluded.starttime, endtime = excluded.endtime,
                  meetingid = excluded.meetingid, meetingurl = excluded.meetingurl, scheduledmeetingid = excluded.scheduledmeetingid,
                videosystemaddress = excluded.videosystemaddress";

        using (var db = dbConnectionFactory.GetDbConnection())
        {
            // The gateway object itself supplies the parameters: each @name is read from its
            // property of that name.
            db.Execute(sql, provisionedGateway);
        }
    }

    public ProvisionedGateway? Get(string id)
    {
        var sql = "SELECT * FROM synergyjoin.gateways WHERE id = @id";

        using (var db = dbConnectionFactory.GetDbConnection())
        {
            // Returns null when no row has the id. Dapper's QuerySingleOrDefault throws if more
            // than one row matches.
            return db.QuerySingleOrDefault<ProvisionedGateway?>(sql, new { id });
        }
    }

    public async Task<ProvisionedGateway?> GetAsync(string id)
    {
        var sql = "SELECT * FROM synergyjoin.gateways WHERE id = @id";

        using (var db = dbConnectionFactory.GetDbConnection())
        {
            return await db.QuerySingleOrDefaultAsync<ProvisionedGateway?>(sql, new { id });
        }
    }

    /// <summary>
    /// Find by exact uri
    /// </summary>
    /// <param name="uri"></param>
    /// <returns></returns>
    public ProvisionedGateway? GetByUri(string uri)
    {
        var sql = "SELECT * FROM synergyjoin.gateways WHERE uri = @uri";

        using (var db = dbConnectionFactory.GetDbConnection())
        {
            // Matches the whole stored uri exactly. More than one matching row makes
            // QuerySingleOrDefault throw.
            return db.QuerySingleOrDefault<ProvisionedGateway?>(sql, new { uri });
        }
    }

    /// <summary>
    /// Find by first part of uri
    /// </summary>
    /// <param name="uriWithoutDomain"></param>
    /// <returns></returns>
    public ProvisionedGateway? FindByUriBeforeDomain(string uriWithoutDomain)
    {
        var sql = "SELECT * FROM synergyjoin.gateways WHERE uri like @FirstPartOfUri";

        using (var db = dbConnectionFactory.GetDbConnection())
        {
            // Appends "@%", so that for example "room1" matches any stored uri that begins with
            // "room1@". A % or _ in the input also acts as a LIKE wildcard, and two or more
            // matches throw.
            return db.QuerySingleOrDefault<ProvisionedGateway?>(sql, new { FirstPartOfUri = uriWithoutDomain + "@%" });
        }
    }

    public async Task<List<ProvisionedGateway>> GetByScheduledMeetingId(string scheduledMeetingId)
    {
        var sql = "SELECT * FROM synergyjoin.gateways WHERE scheduledmeetingid = @scheduledmeetingid";

        using (var db = dbConnectionFactory.GetDbConnection())
        {
            // Returns every gateway for the scheduled meeting, or an empty list when there are
            // none.
            return (await db.QueryAsync<ProvisionedGateway>(sql, new { scheduledmeetingid = scheduledMeetingId })).ToList();
        }
    }

    public ProvisionedGateway? Delete(string id)
    {
        var sql = "DELETE FROM synergyjoin.gateways WHERE id = @id";

        using (var db = dbConnectionFactory.GetDbConnection())
        {
            return db.QuerySingleOrDefault<ProvisionedGateway?>(sql, new { id });
        }
    }
}
