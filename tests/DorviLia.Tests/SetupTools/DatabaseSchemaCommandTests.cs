/*
 * Runs the setup tool's init and migrate commands against a new, uniquely named PostgreSQL
 * database and compares its column listing before and after a second pass. The process-wide
 * bootstrap override points the commands at that database. The override is cleared and the
 * database dropped in one finally block, whatever the outcome.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.SetupTools.Commands;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace DorviLia.Tests.SetupTools;

// Points the process-wide bootstrap at a database of its own, so it runs alone.
[Collection("Console")]
public class DatabaseSchemaCommandTests
{
    /// <summary>
    /// Read once, when the class is first used; if the variable is missing the static initializer
    /// throws, so every test in the class fails.
    /// </summary>
    private static readonly string TestDb = Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
        ?? throw new InvalidOperationException("DORVILIA_TEST_DB is not set.");

    /// <summary>
    /// Lists every user column as schema.table.column:type; for example, a bigint column jobid in
    /// telvaro.job gives telvaro.job.jobid:bigint. Sorting by that string lets two listings be
    /// compared with Assert.Equal.
    /// </summary>
    private static List<string> Schema(string dbName)
    {
        using var db = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(TestDb) { Database = dbName }.ConnectionString);
        return db.Query<string>(@"SELECT table_schema || '.' || table_name || '.' || column_name || ':' || data_type FROM information_schema.columns
WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY 1").ToList();
    }

    [Fact]
    public async Task Initdatabase_then_migratedatabase_make_the_schema_and_a_second_run_changes_nothing()
    {
        // Guid format N gives 32 lowercase hex digits, and keeping 8 of them yields a lowercase
        // identifier that PostgreSQL accepts without quotes.
        var dbName = "dorvilia_p16_" + Guid.NewGuid().ToString("N")[..8];
        using (var admin = new NpgsqlConnection(TestDb))
        {
            admin.Execute($"CREATE DATABASE {dbName}");
        }
        // The bootstrap as the programs read it (028 BootstrapEnvironmentMapper), on the fresh database.
        var test = new NpgsqlConnectionStringBuilder(TestDb);
        StaticConfigurations.BootstrapPersistentDataOverride = BootstrapPersistentData.CreateDirectlyFromBootstrapContentString(
            $"dbhostname={test.Host}{Environment.NewLine}dbport={test.Port}{Environment.NewLine}dbname={dbName}{Environment.NewLine}" +
            $"dbusername={test.Username}{Environment.NewLine}dbpassword={EncryptionHelper.Encrypt(test.Password!)}{Environment.NewLine}");
        try
        {
            var arguments = new Dictionary<string, string> { { "yes", string.Empty } };
            Assert.True(await new InitDatabaseCommand(NullLoggerFactory.Instance).Execute(arguments, false));
            Assert.True(await new MigrateDatabaseCommand(NullLoggerFactory.Instance).Execute(arguments, false));
            var made = Schema(dbName);
            // The trailing dot makes each prefix end at the table name, so telvaro.job. cannot be
            // matched by a longer table name that starts with job.
            foreach (var table in new[] { "synergyconfig.config.", "synergyconfig.configurationset.", "telvaro.job.", "telvaro.status_data.", "synergyjoin.calendarsubscriptions." })
            {
                Assert.Contains(made, x => x.StartsWith(table));
            }

            Assert.True(await new InitDatabaseCommand(NullLoggerFactory.Instance).Execute(arguments, false));
            Assert.True(await new MigrateDatabaseCommand(NullLoggerFactory.Instance).Execute(arguments, false));
            Assert.Equal(made, Schema(dbName));
        }
        finally
        {
            StaticConfigurations.BootstrapPersistentDataOverride = null;
            // Idle pooled connections to the test database would keep it in use; clearing them,
            // together with FORCE, lets the drop go through.
            NpgsqlConnection.ClearAllPools();
            using var admin = new NpgsqlConnection(TestDb);
            admin.Execute($"DROP DATABASE IF EXISTS {dbName} WITH (FORCE)");
        }
    }
}
