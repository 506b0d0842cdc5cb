/*
 * Reads endpoint status rows for one video system from synergyjoin.endpointstatusvalues through
 * Dapper. The connection comes from the injected factory and is disposed by the using block.
 */
using Dapper;
using DorviLia.Config.Library.Models;
using DorviLia.Appliance.Core.Library;
using DorviLia.ConfigTool.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigTool.Database;

public class JoinDbHandler
{
    private readonly IDbConnectionFactory _dbConnectionFactory;
    public JoinDbHandler(
        IDbConnectionFactory dbConnectionFactory
        )
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public List<EndpointStatusValue> GetEndpointStatusValues(string videosystemId)
    {
        using (var connection = _dbConnectionFactory.GetDbConnection())
        {
            // Returns every status row for the id, in no guaranteed order, or an empty list when
            // no row matches.
            return connection.Query<EndpointStatusValue>(@"SELECT videosystemid, statusname, statusvalue, dateupdated
            FROM synergyjoin.endpointstatusvalues
            WHERE videosystemid = @videosystemid",
                new { videosystemid = videosystemId }
            ).ToList();
        }
    }
}
