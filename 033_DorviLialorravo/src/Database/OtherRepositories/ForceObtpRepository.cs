/*
 * Keeps a set of aliases in synergyjoin.forceobtp and answers whether a given alias is in it.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.lorravo.Database.OtherRepositories;

public class ForceObtpRepository : IForceObtpRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public ForceObtpRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public bool IsAliasToBeForced(string alias)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        // No matching row leaves FirstOrDefault at false; any match yields true.
        return db.Query<bool>("select 1 from synergyjoin.forceobtp where alias = @alias", new { alias }).FirstOrDefault();
    }
    
    public async Task SaveAlias(string alias)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        // A conflicting insert is skipped, so saving an alias twice has no further effect.
        var sql = "INSERT INTO synergyjoin.forceobtp (alias) VALUES (@alias) ON CONFLICT DO NOTHING;";
        await db.ExecuteAsync(sql, new { alias });
    }
}
