/*
 * Pre-migration helpers for a Postgres server. Each method opens its own short-lived Npgsql
 * connection from SQLConnectionString.CreateNew, mostly to Template1, and runs SQL through Dapper.
 * They check the server version and timezone and create the main and Keycloak databases when
 * DatabaseExists reports them missing. They also drop the dorviliadb_api database with its role
 * and extension. Creation failures are rethrown with the SQL text in the message, while the drop
 * and the existence check log errors and carry on. GrantUsageOnPublicSchema connects to the
 * Keycloak database itself, so it only works once that database exists.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System.Runtime.CompilerServices;

namespace DorviLia.Appliance.Core.Library.Database.BootstrapScripts;

public static class DatabaseMigrationHelper
{
  /// <summary>
  /// Verifies that the Postgres version is 11 or higher because we are using stored procudures
  /// </summary>
  /// <param name="bootstrap"></param>
  /// <exception cref="Exception"></exception>
  public static void VerifyPostgresVersion(
    BootstrapPersistentData bootstrap,
    ILogger logger,
    string applicationname = "MigrationSystem")
  {
    using (NpgsqlConnection connrootdb = new NpgsqlConnection(SQLConnectionString.CreateNew(bootstrap, applicationname, DatabasetypeEnum.Template1)))
    {
      // SHOW server_version returns text: "11.5" parses to 11.5 and passes, while "10.23" parses
      // to 10.23 and throws. Text that does not parse as a double, for example with a distribution
      // suffix, skips the check without an error.
      string? result = connrootdb.ExecuteScalar("SHOW server_version;")?.ToString();
      if (double.TryParse(result, out double postgresVersion))
      {
        if (postgresVersion < 11)
        {
          throw new Exception($"Postgres version {postgresVersion} does not support stored procedures");
        }
      }
    }
  }

  public static void CheckTimezoneIsSetToUTC(
    BootstrapPersistentData bootstrap,
      ILogger logger,
      string applicationName = "MigrationSystem")
  {
    using (var rootDbConnection = new NpgsqlConnection(SQLConnectionString.CreateNew(bootstrap, applicationName, DatabasetypeEnum.Template1)))
    {
      string? timezone = rootDbConnection?.ExecuteScalar("SHOW timezone")?.ToString();
      // Only a non-empty timezone lacking "UTC" in any letter case fails: "Etc/UTC" passes and
      // "Europe/Berlin" throws. A null or empty result passes and is still logged as UTC.
      if (!string.IsNullOrEmpty(timezone) && !timezone.ToUpper().Contains("UTC"))
      {
        throw new Exception("Database is not running in UTC. Please change postgresql.conf timezone parameter to UTC. Migration will not continue");
      }
      logger.JalviviaDebug("Database is running in UTC.");
    }
  }
  public static void CreateDatabaseMain_ifNotExists(
    BootstrapPersistentData bootstrap,
    ILogger logger,
    string applicationname = "MigrationSystem")
  {
    //Create the main database - if it doesn't already exist. We support csharpdbscripts or bash-prepared-db so be extremely safe here.
    var getFreshDatabaseName = bootstrap.DatabaseMain.DatabaseName;
    // The database name is also passed as the application name for the lookup connection.
    // DatabaseExists returns false on any error, so a failed lookup leads on to a CREATE attempt.
    var ItDoesNotExists = DatabaseExists(bootstrap, logger, getFreshDatabaseName, getFreshDatabaseName) == false;
    if (ItDoesNotExists)
    {
      // Names are spliced into the SQL as-is, so they must be valid unquoted Postgres identifiers.
      // template0 lets the UTF8 encoding and C locale be set freely, and the ALTER in the same
      // batch gives ownership to DatabaseUserRole.
      var sqlString = $@"CREATE DATABASE {getFreshDatabaseName}
                             WITH
                             ENCODING = 'UTF8'
                             LC_COLLATE = 'C'
                             LC_CTYPE = 'C'
                             TEMPLATE template0;
                             ALTER DATABASE {getFreshDatabaseName} OWNER TO {bootstrap.DatabaseMain.DatabaseUserRole}";
      using (var connrootdb = new NpgsqlConnection(SQLConnectionString.CreateNew(bootstrap, applicationname, DatabasetypeEnum.Template1)))
      {
        logger.JalviviaInformation("Creating main-application-database (" + getFreshDatabaseName + ").");
        try
        {
          connrootdb.Execute(sqlString);
        }
        catch (Exception e)
        {
          // The rethrown exception carries the Postgres message plus the full SQL batch, which
          // shows exactly which name and role were used.
          throw new Exception($"Failed with '{e.Message}' when trying to create the main-application-database({getFreshDatabaseName}).{Environment.NewLine}{sqlString}");
        }
      }
    }
  }

  /// <summary>
  /// Drops dorviliadb_api only when it exists and hasSuperUser returns true; drop failures are
  /// logged as errors and never thrown.
  /// </summary>
  public static void DeleteSuiteApiDatabaseAndUserIfExists(
    BootstrapPersistentData bootstrap,
    ILogger logger,
    string applicationname = "MigrationsSystem")
  {
    const string _dbname = "dorviliadb_api";
    var itExists = DatabaseExists(bootstrap, logger, _dbname, _dbname);
    if (itExists)
    {
      var superUser = hasSuperUser(bootstrap, logger);
      if (superUser)
      {
        // The three statements run as one batch, and each uses IF EXISTS so an object already gone
        // does not stop the rest.
        string sqlString = @"
          DROP DATABASE IF EXISTS " + _dbname + @";
          DROP ROLE IF EXISTS externalapiuser;
          DROP EXTENSION IF EXISTS postgres_fdw;
        ";

        using (var connrootdb = new NpgsqlConnection(
          SQLConnectionString.CreateNew(bootstrap, applicationname, DatabasetypeEnum.Template1, 131072, 90, 60)))
        {
          logger.JalviviaInformation("Dropping: " + _dbname);
          try
          {
            connrootdb.Execute(sqlString);
          }
          catch (Exception e)
          {
            logger.JalviviaError(
                $@"Failed with '{e.Message}' when trying to drop the database: ({_dbname}). Ignoring, since its not very important.{Environment.NewLine}{sqlString}");
          }
        }
      }
      else
      {
        logger.JalviviaInformation("Don't have enough rights, SuperUser, to remove " + _dbname + " user: externalapiuser, and extension. ");
      }
    }
  }

  static bool hasSuperUser(BootstrapPersistentData bootstrap, ILogger logger, string applicationname = "MigrationSystem")
  {
    // Checks the dorviliaapps role specifically; a failed query is logged, not thrown.
    string sqlString = @"
                select * from pg_user
                where usename = 'dorviliaapps'
                and usesuper = true;
                    ";
    using (var connrootdb = new NpgsqlConnection(
      SQLConnectionString.CreateNew(bootstrap, applicationname, DatabasetypeEnum.Template1, 131072, 90, 60)))
    {
      try
      {
        var res = connrootdb.Execute(sqlString);
      }
      catch (Exception ex)
      {
        logger.JalviviaError($"Failed with '{ex.Message}' when trying to check if we are superuser {Environment.NewLine}{sqlString}");
      }
      return true;
    }
  }
  public static void CreateDatabaseAndUserKeycloak_ifNotExists(
    BootstrapPersistentData bootstrap,
    ILogger logger,
    string applicationname = "MigrationSystem")
  {
    // Null-conditional reads let a bootstrap without Keycloak settings reach the "blank name"
    // branch instead of throwing here.
    var keycloakDbName = bootstrap?.DatabaseKeycloak?.DatabaseName;
    var keycloakUserName = bootstrap?.DatabaseKeycloak?.DatabaseUsername;
    // The user is created before the database checks, so a user can exist even when the
    // consistency check below then throws.
    if (!string.IsNullOrEmpty(keycloakUserName))
    {
      if (DatabaseHelper.UserExists(keycloakUserName, false) == false)
      {
        DatabaseHelper.CreateKeycloakUser(false);
      }
    }

    if (!string.IsNullOrEmpty(keycloakDbName))
    {
      // A database name without a username or an encrypted password throws before any database is
      // created.
      if (string.IsNullOrEmpty(keycloakUserName) || string.IsNullOrEmpty(bootstrap.DatabaseKeycloak.DatabasePasswordEncrypted))
      {
        throw new Exception("Your bootstrap has inconsistent configuration. Keycloak db name is set while username or password is blank");
      }
      var itDoesNotExists = DatabaseExists(bootstrap, logger, keycloakDbName, keycloakDbName) == false;
      if (itDoesNotExists)
      {
        // The GRANT in the same batch gives the Keycloak role all privileges on the new database.
        var sqlString = $@"CREATE DATABASE {keycloakDbName}
                             WITH
                             ENCODING = 'UTF8'
                             LC_COLLATE = 'C'
                             LC_CTYPE = 'C'
                             TEMPLATE template0;
                        GRANT ALL PRIVILEGES ON DATABASE {keycloakDbName} TO {bootstrap.DatabaseKeycloak.DatabaseUserRole};
          ";
        using (var connrootdb = new NpgsqlConnection(SQLConnectionString.CreateNew(bootstrap, applicationname, DatabasetypeEnum.Template1, 131072, 90, 60)))
        {
          logger.JalviviaInformation("Creating the Keycloak-database (" + keycloakDbName + ").");
          try
          {
            connrootdb.Execute(sqlString);
          }
          catch (Exception e)
          {
            throw new Exception($"Failed with '{e.Message}' when trying create to the Keycloak-database({keycloakDbName}).{Environment.NewLine}{sqlString}");
          }
        }

        // Runs only for a freshly created database, after the creation connection is disposed;
        // sqlString is passed only to be shown in an error message.
        GrantUsageOnPublicSchema(bootstrap, logger, applicationname, keycloakDbName, sqlString);
      }
    }
    else
    {
      logger.JalviviaInformation("Keycloak db name is blank in bootstrap so Keycloak database will NOT be created");
    }

  }

  /// <summary>
  /// Schema privileges belong to a single database, so this connects with DatabasetypeEnum.Keycloak
  /// rather than Template1.
  /// </summary>
  private static void GrantUsageOnPublicSchema(BootstrapPersistentData bootstrap, ILogger logger, string applicationname, string keycloakDbName, string sqlString)
  {
    var secondStep = "GRANT USAGE, CREATE ON SCHEMA public TO " + bootstrap.DatabaseKeycloak.DatabaseUserRole + ";";
    //Need to be particular that we have access to public to run the second query
    using (var connrootdb = new NpgsqlConnection(SQLConnectionString.CreateNew(bootstrap, applicationname, DatabasetypeEnum.Keycloak, 131072, 90, 60)))
    {
      logger.JalviviaInformation("Granting access to public folder (" + keycloakDbName + ").");

      try
      {
        connrootdb.Execute(secondStep);
      }
      catch (Exception e)
      {
        throw new Exception($"Failed with '{e.Message}' when trying grant access to the Keycloak public schema({keycloakDbName}).{Environment.NewLine}{sqlString}");
      }
    }
  }

  /// <summary>
  /// The last parameter is the application name, and callers pass the database name there. The name
  /// is sent as a query parameter, and QuerySingleOrDefault&lt;bool&gt; yields false when no row
  /// matches.
  /// </summary>
  public static bool DatabaseExists(BootstrapPersistentData bootstrap, ILogger logger, string dbname, string applicationname = "MigrationSystem")
  {
    string sqlStatement = "SELECT true FROM pg_database WHERE datname = @dbname";
    try
    {
      using (var connrootdb = new NpgsqlConnection(SQLConnectionString.CreateNew(bootstrap, applicationname, DatabasetypeEnum.Template1)))
      {
        var result = connrootdb.QuerySingleOrDefault<bool>(sqlStatement, new { dbname });
        return result;
      }
    }
    catch (Exception e)
    {
      e.AddData_withUniqueKey("FAILING SQL", sqlStatement);
      e.AddData_withUniqueKey("DATABASE NAME", dbname);
      logger.JalviviaError(e);
      return false;
    }
  }
}
