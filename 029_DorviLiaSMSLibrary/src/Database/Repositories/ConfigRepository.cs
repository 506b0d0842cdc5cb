/*
 * Reads configuration values by joining every entry in synergyconfig.config with the data of the
 * published configuration set, falling back to the entry's default value. Each call opens and
 * disposes its own connection from the injected factory.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.SMS.Library.Database.Repositories;

public class ConfigRepository
{
    private readonly IDbConnectionFactory dbConnectionFactory;

    public ConfigRepository(IDbConnectionFactory dbConnectionFactory)
    {
        this.dbConnectionFactory = dbConnectionFactory;
    }
    
    public List<ConfigValue> GetAll()
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        // The left join keeps entries that have no published value. NULLIF turns a stored JSON
        // empty string (the SQL literal '""') into null, so COALESCE falls back to defaultvalue
        // for it too; in that case configversion is null.
        var sql = @"
                    SELECT c.configid, COALESCE(NULLIF(configset.value, '""""'), defaultvalue) AS value, configset.configurationsetid as configversion
                    FROM synergyconfig.config c
                    LEFT JOIN
                    (
                    SELECT configid, value, s.configurationsetid FROM
                    synergyconfig.configurationsetdata d
                    JOIN synergyconfig.configurationset s ON s.configurationsetid = d.configurationsetid
                    WHERE published = true
                    ) AS configset
                    ON configset.configid = c.configid";
        
        return db.Query<ConfigValue>(sql, buffered: true).ToList();
    }

    public ConfigValue Get(int configId)
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        var sql = @"
                    SELECT c.configid, COALESCE(NULLIF(configset.value, '""""'), defaultvalue) AS value, configset.configurationsetid as configversion
                    FROM synergyconfig.config c
                    LEFT JOIN
                    (
                    SELECT configid, value, s.configurationsetid FROM
                    synergyconfig.configurationsetdata d
                    JOIN synergyconfig.configurationset s ON s.configurationsetid = d.configurationsetid
                    WHERE published = true
                    ) AS configset
                    ON configset.configid = c.configid
                    WHERE c.configid = @configid";
        
        // QuerySingle throws when the id has no row, or when the join yields more than one row.
        return db.QuerySingle<ConfigValue>(sql, new {configId});
    }

    /// <summary>
    /// Gets the active configuration version.
    /// </summary>
    public virtual int GetActiveConfigVersion()
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        // Returns 0 when no set is published; the method is virtual so it can be overridden.
        return db.QuerySingleOrDefault<int>("SELECT configurationsetid FROM synergyconfig.configurationset WHERE published = True");
    }
}
