using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database.ConfigScripts;
using DorviLia.Appliance.Core.Library.Database.CoreScripts;
using DorviLia.Appliance.Core.Library.Database.JoinScripts;
using DorviLia.Appliance.Core.Library.Database.LorraVoScripts;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DorviLia.Tests.Lorravo;

/// <summary>
/// The bootstrap of a database beside DORVILIA_TEST_DB's, with the extensions and the core, join and events schemas made by 028's own
/// migrations in the order of its full migration.
/// </summary>
public static class LorravoDatabase
{
    private static readonly object _lock = new();
    private static BootstrapPersistentData? _bootstrap;

    public static BootstrapPersistentData Bootstrap
    {
        get
        {
            lock (_lock)
            {
                if (_bootstrap != null)
                    return _bootstrap;
                var csb = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
                    ?? "Host=127.0.0.1;Port=5432;Database=dorvilia;Username=dorvilia;Password=dorvilia");
                // A database of its own, so the config set published here reaches no other program.
                using (var conn = new NpgsqlConnection(csb.ConnectionString))
                {
                    csb.Database += "_lorravo";
                    if (conn.ExecuteScalar<int>("SELECT count(*) FROM pg_database WHERE datname = @name", new { name = csb.Database }) == 0)
                        conn.Execute($"CREATE DATABASE \"{csb.Database}\"");
                }
                var bootstrap = BootstrapPersistentData.CreateDirectlyFromBootstrapContentString(
                    $"dbhostname={csb.Host}\ndbport={csb.Port}\ndbname={csb.Database}\ndbusername={csb.Username}\ndbpassword={EncryptionHelper.Encrypt(csb.Password)}\n");
                new DatabaseExtensionHandling(bootstrap, NullLogger<DatabaseExtensionHandling>.Instance).RunMigrations();
                new CoreDatabaseMigrations(bootstrap, NullLogger<CoreDatabaseMigrations>.Instance).RunMigrations();
                new ConfigTables(bootstrap).RunMigrations();
                new JoinDatabaseMigrations(bootstrap, NullLoggerFactory.Instance).RunMigrations();
                new LorraVoDatabaseMigrations(bootstrap, NullLogger<LorraVoDatabaseMigrations>.Instance).RunMigrations();
                return _bootstrap = bootstrap;
            }
        }
    }

    /// <summary>
    /// 028's config migrations without s102_CreateConfigData, which core does not build yet; the
    /// join migrations need synergyconfig.config.
    /// </summary>
    private class ConfigTables : DatabaseMigrations
    {
        public ConfigTables(BootstrapPersistentData bootstrap) : base(bootstrap, NullLogger.Instance, CONFIG_SCHEMA)
        {
            RegisterScript(new s101_CreateConfigTables(Bootstrap));
        }
    }

    public static IDbConnectionFactory Connections => new BootstrapDbConnectionFactory(Bootstrap);

    /// <summary>
    /// A row as 033 copies it from raw to ready.
    /// </summary>
    public static void AddReady(string providerKind, string eventKind, string eventSubType, string readyData)
    {
        using var conn = Connections.GetDbConnection();
        conn.Execute(@"INSERT INTO synergyevents.ready(rawid, readydata, source, added, providedid, eventsubtype, providerkind, eventkind)
                       VALUES (@rawid, @readyData, 'test', now(), @providedid, @eventSubType, @providerKind, @eventKind)",
            new { rawid = Random.Shared.NextInt64(1, long.MaxValue), readyData, providedid = Guid.NewGuid().ToString(), eventSubType, providerKind, eventKind });
    }

    /// <summary>
    /// Polls until the value turns up or the seconds have passed.
    /// </summary>
    public static T? WaitFor<T>(Func<T?> read, Func<T?, bool> done, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        T? value = read();
        while (!done(value) && DateTime.UtcNow < until)
        {
            Thread.Sleep(250);
            value = read();
        }
        return value;
    }
}
