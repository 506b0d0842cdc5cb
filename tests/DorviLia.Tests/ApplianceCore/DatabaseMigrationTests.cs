/*
 * Runs the full database migration against a throwaway PostgreSQL database, then reads
 * configuration back through ConfigReader from what the migration left behind. The constructor
 * writes bootstrap content that points at the new database and installs it as the static bootstrap
 * override. The test builds FullDatabaseMigration twice and checks tables, migration rows and
 * config rows in between. Dispose clears the override and drops the database.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DorviLia.Tests.ApplianceCore;

// The full migration (Core and Config) on a fresh database of DORVILIA_TEST_DB's server, made by the
// migration itself and dropped at the end; then the config reader on what it made.
[Collection("StaticBootstrap")]
public class DatabaseMigrationTests : IDisposable
{
    /// <summary>
    /// When DORVILIA_TEST_DB is unset, the built-in local connection string is used; only its host,
    /// port, user and password are carried over, because the database name is replaced.
    /// </summary>
    private readonly NpgsqlConnectionStringBuilder _server = new(Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Database=dorvilia;Username=dorvilia;Password=dorvilia");
    /// <summary>
    /// Eight lowercase hex characters from a new GUID give each test instance its own database. The
    /// name stays a valid unquoted identifier, so it can be put straight into DROP DATABASE.
    /// </summary>
    private readonly string _dbName = "dorvilia_migtest_" + Guid.NewGuid().ToString("N")[..8];
    private readonly BootstrapPersistentData _bootstrap;

    public DatabaseMigrationTests()
    {
        // Host, port, database and user go in as plain values. The password goes in encrypted with
        // EncryptionHelper.
        _bootstrap = BootstrapPersistentData.CreateDirectlyFromBootstrapContentString(
            $"DBHOSTNAME={_server.Host}\nDBPORT={_server.Port}\nDBNAME={_dbName}\nDBUSERNAME={_server.Username}\n" +
            $"DBPASSWORD={EncryptionHelper.Encrypt(_server.Password)}\n");
        // The override is static and so shared across the process. The collection attribute keeps
        // classes in that collection from running at the same time, and Dispose sets it back to
        // null.
        StaticConfigurations.BootstrapPersistentDataOverride = _bootstrap;
    }

    public void Dispose()
    {
        StaticConfigurations.BootstrapPersistentDataOverride = null;
        // Pooled idle connections would otherwise keep sessions open on the test database.
        NpgsqlConnection.ClearAllPools();
        // This connects to the server's own database from the connection string, since PostgreSQL
        // cannot drop the database a session is connected to. WITH (FORCE) ends any sessions that
        // are left.
        using var admin = new NpgsqlConnection(_server.ConnectionString);
        admin.Execute($"DROP DATABASE IF EXISTS {_dbName} WITH (FORCE)");
    }

    /// <summary>
    /// The connection is returned closed; Dapper opens and closes it around each call.
    /// </summary>
    private NpgsqlConnection OpenMigrated() =>
        new(new NpgsqlConnectionStringBuilder(_server.ConnectionString) { Database = _dbName }.ConnectionString);

    [Fact]
    public void FullMigrationCreatesTheDatabaseAndTheConfigRowsThatTheConfigReaderReads()
    {
        // The object is thrown away; the test relies on the constructor alone to do the migration.
        new FullDatabaseMigration(_bootstrap, new StigHelper(), new SuiteCloudHelper(), NullLoggerFactory.Instance);

        using (var db = OpenMigrated())
        {
            Assert.True(db.ExecuteScalar<bool>("SELECT EXISTS(SELECT 1 FROM information_schema.tables WHERE table_schema = 'telvaro' AND table_name = 'job')"));
            Assert.True(db.ExecuteScalar<int>("SELECT count(*) FROM synergyconfig.migrations") > 0);
            // Distinct is used so that enum members sharing a value count once, matching one
            // config row per distinct id.
            Assert.Equal(Enum.GetValues<ConfigIds>().Select(x => (int)x).Distinct().Count(),
                db.ExecuteScalar<int>("SELECT count(*) FROM synergyconfig.config"));

            // A published set with the authentication setting, as the config tools save it.
            var setId = db.ExecuteScalar<int>("INSERT INTO synergyconfig.configurationset (label, published) VALUES ('test', true) RETURNING configurationsetid");
            // Dapper sends the value as text, so the SQL casts it to jsonb.
            db.Execute("INSERT INTO synergyconfig.configurationsetdata (configurationsetid, configid, value) VALUES (@setId, 160, @value::jsonb)",
                new { setId, value = "{\"KeycloakOn\": true, \"Realm\": \"DorviLia\"}" });
        }

        // This runs after the using block has closed the test's connection. The reader connects on
        // its own through the same bootstrap data.
        var set = new ConfigReader(_bootstrap, NullLogger<ConfigReader>.Instance).GetConfigDirect();
        Assert.True(set.IsKeycloakAuthActive);
        Assert.Contains(ApplicationTypes.GENERAL, set.ChangedApplications);

        // A second run finds everything in place and changes nothing that was saved.
        new FullDatabaseMigration(_bootstrap, new StigHelper(), new SuiteCloudHelper(), NullLoggerFactory.Instance);
        // If the second run overwrote the saved set, this would read the setting back as inactive.
        Assert.True(new ConfigReader(_bootstrap, NullLogger<ConfigReader>.Instance).GetConfigDirect().IsKeycloakAuthActive);
    }
}
