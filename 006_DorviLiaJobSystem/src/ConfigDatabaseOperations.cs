using System.Data;
using Dapper;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models.DatabaseModels;

namespace DorviLia.JobSystem;

/// <summary>
/// Static Dapper helpers that read and update rows of synergyconfig.Config, keyed by ConfigIds.
/// </summary>
public static class ConfigDatabaseOperations
{
    public static Config.Library.Models.DatabaseModels.Config? GetConfig(IDbConnection db, ConfigIds configId)
    {
        // FirstOrDefault gives null when no row has this configId; the id is bound as a query
        // parameter.
        return db.Query<Config.Library.Models.DatabaseModels.Config>(@"SELECT configid, label, type, required, orderindex, configsectionid, selectoptions, 
                                    helptext, lastupdated, regexvalidation, value, defaultvalue 
                                    FROM synergyconfig.Config WHERE configId = @configId;", new { configId }).FirstOrDefault();
    }

    public static int UpdateConfigById(IDbConnection db, ConfigIds configId, string value)
    {
        // The value is cast to jsonb, so it must be valid JSON text; null or empty input is
        // replaced by a JSON empty-string literal. Execute returns the affected row count, which
        // is 0 for an unknown id.
        if (string.IsNullOrEmpty(value))
            value = "\"\"";

        return db.Execute("UPDATE synergyconfig.Config SET value=@value::jsonb WHERE ConfigId=@configId", new { configId, value });
    }
}
