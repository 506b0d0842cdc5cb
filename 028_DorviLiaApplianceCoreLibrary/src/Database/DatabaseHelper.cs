/*
 * Static helpers for the appliance's PostgreSQL setup, all driven by the decrypted bootstrap data.
 * They build connections, check whether the main database, a role, a schema or a table exists,
 * create the main and Keycloak database users, and check the required extensions. The existence
 * checks either take a connection or a connection factory, or open their own connection to the
 * main application database. Several checks turn known SQLSTATE prefixes in exception messages
 * into false instead of throwing. The user-creation methods mask the decrypted password in any
 * error they rethrow.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using Npgsql.TypeMapping;
using System.Text;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using NpgsqlTypes;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;


namespace DorviLia.Appliance.Core.Library.Database;

public static class DatabaseHelper
{
    /// <summary>
    /// Dollar-quote tag placed around the Keycloak password in CreateKeycloakUser, so quote
    /// characters inside the password do not end the string literal.
    /// </summary>
    public const string PostgresEscapeChar = "$pbesc$";

    /// <summary>
    /// One instance shared by the whole process; CreateMainUser asks it whether STIG mode is on.
    /// </summary>
    private static readonly IStigHelper _stigHelper = new StigHelper();

    /// <summary>
    /// Every connection string, database name and user name used in this class is read from this
    /// property.
    /// </summary>
    public static BootstrapPersistentData BootstrapDecrypted => StaticConfigurations.GetDecryptedSystemBootstrap;
    /// <summary>
    /// Every connection from this helper is built from the decrypted bootstrap data and carries the
    /// application name "DorviLia.Shared".
    /// </summary>
    private static string GetConnectionstring(DatabasetypeEnum dbType)
    {
        return SQLConnectionString.CreateNew(
            BootstrapDecrypted,
            "DorviLia.Shared",
            dbType);
    }

    /// <summary>
    /// Returns a new, unopened connection to the main application database, which the caller owns
    /// and disposes; Dapper calls open and close it as needed.
    /// </summary>
    public static NpgsqlConnection GetConnection_applicationDb()
    {
        var connectionString = GetConnectionstring(DatabasetypeEnum.MainApplicationDB);
        return new NpgsqlConnection(connectionString);
    }

    /// <summary>
    /// The factory connection exists only for this one check and is disposed when the method
    /// returns.
    /// </summary>
    public static bool isTableInSchema(IDbConnectionFactory factory, string schemaname, string tablename)
    {
        using var dbCon = factory.GetDbConnection();
        return isTableInSchema(dbCon, schemaname, tablename);
    }
    
    public static bool isTableInSchema(IDbConnection connection, string schemaname, string tablename)
    {
        // EXISTS always yields exactly one boolean row, so QueryFirst has a row to read. Names are
        // compared exactly as stored, so unquoted identifiers must be passed in lower case.
        var sql = "SELECT EXISTS (SELECT FROM information_schema.tables WHERE  table_schema = @SchemaName AND table_name = @TableName);";
        var parameters = new { SchemaName= schemaname, TableName= tablename };
        return connection.QueryFirst<bool>(sql, param: parameters);
    }
    
    public static bool isScemaInDatabase(IDbConnectionFactory factory, string schemaname)
    {
        using var dbCon = factory.GetDbConnection();
        return isScemaInDatabase(dbCon, schemaname);
    }
    
    public static bool isScemaInDatabase(IDbConnection connection, string schemaname)
    {
        // Only information_schema.tables is searched, so a schema that exists but holds no tables
        // reports false.
        var sql = "SELECT EXISTS (SELECT FROM information_schema.tables WHERE  table_schema = @SchemaName);";
        var parameters = new { SchemaName= schemaname  };
        return connection.QueryFirst<bool>(sql, param: parameters);
    }


    /// <returns>True if we executed and and the log didn't mention any errors. exceptions is thrown when something unexpected happens</returns>
    /// <exception cref="Exception">NpgsqlException</exception>
    public static bool DatabaseExists_MAIN(bool dontThrowOnUnknownExceptions = false)
    {
        return DatabaseExists_generic(BootstrapDecrypted.DatabaseMain.DatabaseName, dontThrowOnUnknownExceptions);
    }

    /// <summary>
    /// Looks the database name up case-insensitively in pg_database. The lookup runs on a
    /// connection to the main application database, so when that database is missing the connection
    /// fails with SQLSTATE 3D000 and the catch returns false.
    /// </summary>
    private static bool DatabaseExists_generic(string dbName, bool dontThrowOnUnknownExceptions)
    {
        try
        {
            var cmdText = "SELECT datname FROM pg_catalog.pg_database WHERE lower(datname) = lower(@DbName);";

            var factory = new BootstrapDbConnectionFactory(BootstrapDecrypted, DatabasetypeEnum.MainApplicationDB);

            using var connection = GetConnection_applicationDb();
            if (connection.QueryFirstOrDefault<string>(cmdText, param: new { DbName = dbName }) != null)
            {
                return true;
            }
        }
        catch (Exception e)
        {
            if (e.Message.StartsWith("3D000:"))
            {
                return false; //If we get a "Postgres.Exceptions.PostgresException: Invalid catalog name: 3D000:"-exception, we know the database doesn't exist and no result is returned
            }

            // Any other failure is rethrown, unless the caller asked for false instead.
            if (dontThrowOnUnknownExceptions)
            {
                return false;
            }

            throw;
        }

        return false;
    }

    public static string Username_MAIN()
    {
        return BootstrapDecrypted.DatabaseMain.DatabaseUsername;
    }

    public static bool UserExists_MAIN(bool dontThrowOnUnknownExceptions = false)
    {
        return UserExists(BootstrapDecrypted.DatabaseMain.DatabaseUsername, dontThrowOnUnknownExceptions);
    }

    public static bool UserExists(string username, bool dontThrowOnUnknownExceptions)
    {
        try
        {
            // Role names are unique in pg_roles, so the count is 0 or 1, and only 1 counts as
            // existing.
            var query = "SELECT count(1) FROM pg_roles WHERE rolname=@Username;";

            var factory = new BootstrapDbConnectionFactory(BootstrapDecrypted, DatabasetypeEnum.MainApplicationDB);

            using var connection = GetConnection_applicationDb();
            if (connection.QueryFirst<int>(query, param: new { Username = username }) == 1)
            {
                return true;
            }
        }
        catch (Exception e)
        {
            // SQLSTATE 28000 (failed authorization, such as a missing pg_hba.conf entry) and 3D000
            // (database missing) are both read as the user not existing.
            if (e.Message.StartsWith("28000:") || e.Message.StartsWith("3D000:"))
            {
                return false; //If we get a Postgres.Exceptions.PostgresException: no pg_hba.conf entry for host-exception, we know the user doesn't exist
            }

            if (dontThrowOnUnknownExceptions)
            {
                return false;
            }

            throw;
        }

        return false;
    }

    /// <exception cref="NotSupportedException"></exception>
    /// <exception cref="Exception"></exception>
    public static void CreateMainUser(ILoggerFactory loggerFactory, bool ignoreExceptions = false)
    {
        var bsd = BootstrapDecrypted;

        var dbName = KnownDbNames.postgres.ToString();

        try
        {
            var cmdbuilder = new StringBuilder();

            //Hvis vi agerer i STIG-mode så lader vi postgres-brugeren være en "superuser" - ikke den bruger vi vil bruge til at snakke med DorviLia database
            if (!_stigHelper.IsStigModeEnabled())
            {
                // Outside STIG mode the main user is created with the bootstrap password and made
                // superuser. In STIG mode nothing is appended, and the runner gets an empty
                // script.
                cmdbuilder.AppendLine($"CREATE USER {bsd.DatabaseMain.DatabaseUsername} WITH encrypted PASSWORD '{bsd.DatabaseMain.DatabasePasswordDecrypted}';");
                cmdbuilder.AppendLine($"ALTER USER {bsd.DatabaseMain.DatabaseUsername} WITH SUPERUSER;");
            }

            // The script runs against the postgres database. Its output is searched
            // case-insensitively for ERROR, and unless ignoreExceptions is set, such output
            // becomes an exception that the catch below rewraps.
            using var scriptRunner = new PostgresRunRootScript(loggerFactory, DorviLiaOsTypes.Linux, dbName, cmdbuilder.ToString());
            var debug = scriptRunner.ScriptOutput;
            if (!string.IsNullOrWhiteSpace(debug) && debug.ToUpper().Contains("ERROR") && !ignoreExceptions)
            {
                throw new Exception(debug);
            }
        }
        catch (Exception e)
        {
            // The decrypted password is masked in the message before it goes into the new
            // exception. The original exception is not attached as an inner exception, so its
            // stack trace is dropped.
            var msg = e.Message.Replace(bsd.DatabaseMain.DatabasePasswordDecrypted, "***PASSWORD***");
            throw new Exception($"Crashed with '{msg}', when trying to create the user '{bsd.DatabaseMain.DatabaseUsername}' in the database '{dbName}' with {nameof(PostgresRunRootScript)}.");
        }
    }

    /// <exception cref="NotSupportedException"></exception>
    /// <exception cref="Exception"></exception>
    public static void CreateKeycloakUser(bool ignoreExceptions = false)
    {
        var bsd = BootstrapDecrypted;
        var dbName = KnownDbNames.postgres.ToString();
        try
        {
            // The DO block catches DUPLICATE_OBJECT and only raises a notice, so running this
            // again for an existing role completes without error.
            string cmd =  $"DO $$BEGIN " +
                          $"CREATE USER {bsd.DatabaseKeycloak.DatabaseUserRole} " +
                          $"WITH encrypted PASSWORD {PostgresEscapeChar}{bsd.DatabaseKeycloak.DatabasePasswordDecrypted}{PostgresEscapeChar}; " +
                          $"EXCEPTION WHEN DUPLICATE_OBJECT THEN RAISE NOTICE 'not creating user {bsd.DatabaseKeycloak.DatabaseUsername} it already exists'; " +
                          $"END$$;";
            using (NpgsqlCommand cmd1 = new NpgsqlCommand())
            {
                // The connection targets the Postgres database type, not the main application
                // database, and is disposed when the block ends.
                using var connection = cmd1.Connection = new NpgsqlConnection(GetConnectionstring(DatabasetypeEnum.Postgres));
                cmd1.CommandText = cmd;
                cmd1.Connection.Open();
                cmd1.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
            var msg = e.Message.Replace(bsd.DatabaseKeycloak.DatabasePasswordDecrypted, "***PASSWORD***");
            throw new Exception($"Crashed with '{msg}', when trying to create the user '{bsd.DatabaseKeycloak?.DatabaseUsername}' in the database '{dbName}'");
        }
    }

    public static bool RequiredExtensionsAreInstalled(ILogger logger)
    {
        // Extension names are unique in pg_extension, so exactly three rows means all three listed
        // extensions are present. Fewer rows logs a warning and returns false without installing
        // anything.
        var query = "SELECT extname FROM pg_extension where extname in('plpgsql','uuid-ossp','btree_gist');";
        using var connection = GetConnection_applicationDb();
        if (connection.Query<string>(query).ToList().Count == 3)
        {
            return true;
        }

        logger.JalviviaWarning("Required extensions are not installed. We will try to install them.");
        return false;
    }
   
   
}
