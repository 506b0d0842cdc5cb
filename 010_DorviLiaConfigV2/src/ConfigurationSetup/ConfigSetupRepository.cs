/*
 * Keeps configuration setup options as JSON in a key/value table through Dapper. Each call opens
 * its own connection from the factory and disposes it when the call ends.
 */
using Dapper;
using System.Text.Json;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.ConfigV2.ConfigurationSetup;

public class ConfigSetupRepository : IConfigSetupRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public ConfigSetupRepository(IDbConnectionFactory dbConnection)
    {
        _dbFactory = dbConnection;
    }

    public async Task SaveConfigSetup<T>(string key, T value)
    {
        using var db = _dbFactory.GetDbConnection();
        var v = JsonSerializer.Serialize(value);
        // This is an upsert, so saving the same key twice leaves one row holding the latest value.
        // The value is serialized to JSON text and cast to jsonb.
        await db.ExecuteAsync(
            "INSERT INTO synergyconfig.configsetupoptions (key, value) VALUES (@key, @value::jsonb) ON CONFLICT (key) DO UPDATE SET value = @value::jsonb",
            new { key, value = v });
    }

    public async Task<T?> LoadConfigSetup<T>(string key)
    {
        using var db = _dbFactory.GetDbConnection();
        // A missing key gives default(T). The jsonb column is mapped straight to T rather than run
        // through JsonSerializer, so a string saved as "Ews" comes back still quoted, which
        // PrimaryCalendarOptions.Parse allows for.
        return await db.QueryFirstOrDefaultAsync<T>("SELECT value FROM synergyconfig.configsetupoptions WHERE key = @key",
            new { key });
    }

    public async Task<bool> IsConfigOptionSet(string key)
    {
        using var db = _dbFactory.GetDbConnection();
        return await db.QuerySingleAsync<bool>("SELECT EXISTS(SELECT 1 FROM synergyconfig.configsetupoptions WHERE key = @key)",
            new { key });
    }

    public async Task ClearConfigSetup()
    {
        using var db = _dbFactory.GetDbConnection();
        // Removes every stored option, not just one key.
        await db.ExecuteAsync("DELETE FROM synergyconfig.configsetupoptions");
    }
}
