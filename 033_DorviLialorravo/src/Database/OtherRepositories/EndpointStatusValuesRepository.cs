/*
 * Keeps per-endpoint status name/value pairs in synergyjoin.endpointstatusvalues and lists
 * endpoint ids by their 'Connected' status; both lists go through GetStatusForEndpoints.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.lorravo.Database.OtherRepositories;

public class EndpointStatusValuesRepository : IEndpointStatusValuesRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public EndpointStatusValuesRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public async Task SetEndpointOnline(string videoSystemid)
    {
        using var db = _dbConnectionFactory.GetDbConnection();

        // Upsert on (videosystemid, statusname): the first call inserts the row, and later calls
        // set it back to 'True' and refresh dateupdated.
        var insertorUpdateSql = @"
          insert into synergyjoin.endpointstatusvalues
	          (videosystemid, statusname, statusvalue, dateupdated) 
	          values (@videosystemid, 'Connected', 'True', now())
          ON CONFLICT (videosystemid, statusname)
          DO UPDATE SET statusvalue = 'True', dateupdated = now()";
        
        await db.ExecuteAsync(insertorUpdateSql, new { videosystemid = videoSystemid });
    }

    public List<string> GetConnectedEndpoints()
    {
        return GetStatusForEndpoints("Connected", "True");
    }

    public List<string> GetDisconnectedEndpoints()
    {
        return GetStatusForEndpoints("Connected", "False");
    }

    private List<string> GetStatusForEndpoints(string statusName, string statusValue)
    {
        var result = new List<string>();
        using var db = _dbConnectionFactory.GetDbConnection();

        // Values are compared as exact strings, so only rows holding 'True' or 'False' count; an
        // endpoint with no 'Connected' row is in neither list.
        var query = @"SELECT videosystemid FROM synergyjoin.endpointstatusvalues
                       WHERE statusname = @statusName AND statusvalue = @statusValue";

        result = db.Query<string>(query, new{ statusName = statusName, statusValue = statusValue}).ToList();
        
        return result;
    }
}
