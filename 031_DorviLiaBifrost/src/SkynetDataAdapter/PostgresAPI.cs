/*
 * Manages schema objects in a PostgreSQL database through Npgsql, using connections built from the
 * BootstrapPersistentData passed to the constructor. Each operation opens its own short-lived
 * connection, either a normal one or an admin one, and disposes it when done. Init checks that the
 * main database exists, makes sure the GrafanaUsername role exists, and creates the schemachecksum
 * table. CreateTablePostgresql derives a CREATE TABLE statement from sample SQLDataModel rows and
 * hashes that statement together with its index SQL. When the hash differs from the stored one, it
 * drops and recreates the table, its indexes and its vw_ view. The static credentials and the two
 * validity flags are the only state shared between calls.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Bifrost.ViewManager;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using static DorviLia.Appliance.Core.Library.Database.StaticConfigurations;

namespace DorviLia.Bifrost.SkynetDataAdapter
{
    /// <summary>
    /// This class holds all methods for database communication with an external Postgres database
    /// </summary>

    public class PostgresAPI
    {
        /// <summary>
        /// SQLSTATE codes compared against PostgresException.SqlState, or returned as status
        /// strings by RunNoneQuery_silent so callers can compare them with these constants.
        /// </summary>
        public const string PSQL_PERMISSION_DENIED = "42501";
        public const string PSQL_OK = "0000";
        public const string PSQL_OBJECT_NOT_EXIST = "42P01";
        public const string PSQL_WRONG_OBJECT_TYPE = "42809";

        public const int MAX_SQL_INSERT_BATCH = 3000;
        /// <summary>
        /// Doubles as the table name and as the id of the checksum row that describes this table
        /// itself.
        /// </summary>
        public const string SchemaChecksumTableName = "schemachecksum";
        private readonly ILogger<PostgresAPI> _logger;

        /// <summary>
        /// Static, so all instances share these credentials, read once from GrafanaAuth when the
        /// type initializes. The name is spliced unquoted into CREATE USER, GRANT and ALTER
        /// DATABASE statements.
        /// </summary>
        public static string GrafanaUsername = GrafanaAuth.Username;
        public static string GrafanaPassword = GrafanaAuth.Password;
        /// <summary>
        /// Set only after a successful check in Init, so later Init calls skip that catalog query.
        /// Nothing sets either flag back to false.
        /// </summary>
        private bool IsUserValid = false;
        private bool IsDbValid = false;

        /// <summary>
        /// Source of the host, the main database name and the connection settings for every
        /// connection this class opens.
        /// </summary>
        private readonly BootstrapPersistentData Bootstrap;

        /// <summary>
        /// This constructor initializes all variables with data, which are then used in connection handling
        /// </summary>
        /// <param name="bootstrap"></param>
        /// <param name="logger"></param>
        public PostgresAPI(BootstrapPersistentData bootstrap, ILogger<PostgresAPI> logger)
        {
            Bootstrap = bootstrap;
            _logger = logger;
            // Reads Bootstrap.DatabaseMain, so a bootstrap without main database data fails at
            // construction rather than at first use.
            _logger.JalviviaInformation("Starting up PostgresAPI on host: " + Bootstrap.DatabaseHostname + " with database: " + Bootstrap.DatabaseMain.DatabaseName);
        }

        #region SQL handling

        /// <summary>
        /// Creates a new connection to the main database
        /// </summary>
        /// <returns>a new, not yet opened connection</returns>
        private NpgsqlConnection GetDbConnection()
        {
            // The connection is returned unopened; every caller opens it and disposes it through a
            // using block.
            return new NpgsqlConnection(GetConnectionString());
        }

        /// <summary>
        /// Admin connections are used for the catalog checks on users and databases, for user
        /// creation and for view hashes.
        /// </summary>
        private NpgsqlConnection GetAdminDbConnection()
        {
            return new NpgsqlConnection(GetAdminConnectionString());
        }

        /// <summary>
        /// Turns every failure into a return value instead of an exception. It returns PSQL_OK on
        /// success, the SqlState for server errors, the numeric ErrorCode as text for other Npgsql
        /// errors, or "outer exception". On failure modifiedrows stays 0. With errorasdebug set,
        /// only a debug line is written and nothing is attached to the exception.
        /// </summary>
        public string RunNoneQuery_silent(string sqlquery, out int modifiedrows, Dictionary<string, object> parameters = null, bool errorasdebug = false)
        {
            modifiedrows = 0;
            try
            {
                // A null parameter dictionary is replaced with an empty one, because RunNoneQuery
                // enumerates it without a null check.
                modifiedrows = RunNoneQuery(sqlquery, parameters ?? new Dictionary<string, object>());
                _logger.JalviviaDebug($"Running query: {sqlquery}, result: {modifiedrows} row(s) affected");
                return PSQL_OK;
            } catch (PostgresException ex)
            {
                if (errorasdebug)
                {
                    _logger.JalviviaDebug("Can't execute query(PostgresException (" + ex.Message + ")). SqlQuery: " + sqlquery);
                }
                else
                {
                    ex.AddData_withUniqueKey("SqlQuery", sqlquery);
                    ex.AddData_withUniqueKey("SqlState", ex.SqlState);
                    _logger.JalviviaError(ex, "Can't execute query(PostgresException).");
                }
                // For example, a permission failure returns "42501", which equals
                // PSQL_PERMISSION_DENIED.
                return ex.SqlState;
            } catch (NpgsqlException ex)
            {
                if (errorasdebug)
                {
                    _logger.JalviviaDebug("Can't execute query(NpgsqlException (" + ex.Message + ")). SqlQuery: " + sqlquery);
                }
                else
                {
                    ex.AddData_withUniqueKey("SqlQuery", sqlquery);
                    ex.AddData_withUniqueKey("ErrorCode", ex.ErrorCode);
                    _logger.JalviviaError(ex, "Can't execute query(NpgsqlException).");
                }
                // The integer error code is turned into text, which keeps the string return type
                // shared with the SqlState path.
                return ex.ErrorCode.ToString();
            }
            catch (Exception ex)
            {
                if (errorasdebug)
                {
                    _logger.JalviviaDebug("Can't execute query(outer exception). SqlQuery: " + sqlquery);
                }
                else
                {
                    ex.AddData_withUniqueKey("SqlQuery", sqlquery);
                    _logger.JalviviaError(ex, "Can't execute query(outer exception).");
                }
                return "outer exception";
            }
        }

        /// <summary>
        /// Runs the whole ReplaceSuiteApi.Script batch on the main database. Any failure, including
        /// a failed connection, is logged and swallowed, so callers never see it.
        /// </summary>
        public void CreatSuiteApiViews()
        {
            try
            {
                using (NpgsqlConnection connection = GetDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand query = new NpgsqlCommand(ReplaceSuiteApi.Script, connection))
                    {
                        query.ExecuteNonQuery();
                    }
                }
            } catch (Exception ex)
            {
                _logger.JalviviaError(ex, "CreatSuiteApiView, failed. But we will ignore it.");
            }
        }

        /// <summary>
        /// This method runs a non-query statement with the given query string and parameters
        /// </summary>
        /// <param name="sqlquery"></param>
        /// <param name="parameters"></param>
        /// <returns>Returns the number of affected rows, 0 for an empty query</returns>
        public int RunNoneQuery(string sqlquery, Dictionary<string, object> parameters)
        {
            // A null, empty or whitespace-only query returns 0 without opening a connection.
            if (string.IsNullOrWhiteSpace(sqlquery))
            {
                return 0;
            }

            using (NpgsqlConnection connection = GetDbConnection())
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sqlquery, connection))
                {
                    // Each dictionary key becomes a named parameter that the SQL references as
                    // @key. A null dictionary throws here.
                    foreach (KeyValuePair<string, object> kv in parameters)
                    {
                        command.Parameters.AddWithValue(kv.Key, kv.Value);
                    }
                    
                    return command.ExecuteNonQuery();
                }
            }
        }

        private static string ToLiteral(string input)
        {
            // The capacity covers only the input plus the two quotes; the builder grows when
            // escapes are added.
            var literal = new StringBuilder(input.Length + 2);
            literal.Append("\"");
            foreach (var c in input)
            {
                switch (c)
                {
                    case '\'':
                        literal.Append(@"\'");
                        break;

                    case '\"':
                        literal.Append(@"\""");
                        break;

                    case '\\':
                        literal.Append(@"\\");
                        break;

                    case '\0':
                        literal.Append(@"\0");
                        break;

                    case '\a':
                        literal.Append(@"\a");
                        break;

                    case '\b':
                        literal.Append(@"\b");
                        break;

                    case '\f':
                        literal.Append(@"\f");
                        break;

                    case '\n':
                        literal.Append(@"\n");
                        break;

                    case '\r':
                        literal.Append(@"\r");
                        break;

                    case '\t':
                        literal.Append(@"\t");
                        break;

                    case '\v':
                        literal.Append(@"\v");
                        break;

                    default:
                        // ASCII printable character
                        if (c >= 0x20 && c <= 0x7e)
                        {
                            literal.Append(c);
                            // As UTF16 escaped character
                        }
                        else
                        {
                            literal.Append(@"\u");
                            literal.Append(((int)c).ToString("x4"));
                        }
                        break;
                }
            }
            literal.Append("\"");
            return literal.ToString();
        }

        /// <summary>
        /// <para>This function collects information about the postgreSQL connection</para>
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString(int commandtimeout = 3600) 
        {
            // Only the command timeout varies between calls; the other arguments are fixed.
            // GetDbConnection uses the default of 3600.
            return SQLConnectionString.CreateNew(Bootstrap, "PostgresAPI", DatabasetypeEnum.Normal, 131072, 90, 15, commandtimeout);
        }

        /// <summary>
        /// <para>This function collects information about the postgreSQL admin connection</para>
        /// </summary>
        /// <returns></returns>
        public string GetAdminConnectionString()
        {
            // Same fixed arguments as GetConnectionString, but for DatabasetypeEnum.Admin and with
            // a fixed final argument instead of a caller-supplied timeout.
            return SQLConnectionString.CreateNew(Bootstrap, "PostgresAPI", DatabasetypeEnum.Admin, 131072, 90, 15, 25);
        }       

        /// <summary>
        /// <para> returns the hash of the view definition</para>
        /// </summary>
        /// <param name="viewname"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string GetCurrentMatViewHash(string viewname)
        {
            // Returns the MD5 of the pretty-printed view definition, so callers can tell whether a
            // view's stored SQL has changed. Any failure is logged and rethrown as a plain
            // Exception that carries only the original message.
            try
            {
                using (NpgsqlConnection connection = GetAdminDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand("select md5(pg_get_viewdef(@viewname, true));", connection))
                    {
                        command.Parameters.AddWithValue("viewname", viewname);

                        var hash = (String?)command.ExecuteScalar();

                        return hash;
                    }
                }
            } catch (Exception exc)
            {
                _logger.JalviviaError($"Can't execute search for the view! {exc}");
                throw new Exception("Problem running: GetCurrentMatViewHash() (" + exc.Message + ")");
            }
        }

        /// <summary>
        /// Check types of the views in the given view list against the views in the database
        /// </summary>
        /// <param name="existingviews"></param>
        /// <returns> True if no types mismatch </returns>
        /// <exception cref="Exception"></exception>
        public bool IsAllMatViewCreated(List<PostgresViewObject> existingviews)
        {
            // Loads every view and materialized view in all schemas into a dictionary keyed by
            // "schema.name". An empty existingviews list returns true. Relations in one schema
            // share a namespace, so the UNION yields no duplicate keys for Add to reject.
            Dictionary<string, PostgresViewObject> views = new();
            try
            {
                using (NpgsqlConnection connection = GetDbConnection())
                {
                    connection.Open();
                    // The variant column is the literal 'matview' or 'view', and callers must set
                    // PostgresViewObject.Variant to the same strings for the type check below.
                    using (NpgsqlCommand command = new NpgsqlCommand("select 'matview' as variant, schemaname, matviewname as viewname, definition from pg_matviews UNION select 'view' as variant, schemaname, viewname, definition from pg_views;", connection))
                    {
                        NpgsqlDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        while (reader.Read())
                        {
                            PostgresViewObject view = new PostgresViewObject
                            {
                                Variant = reader[0].ToString(),
                                Schema = reader[1].ToString(),
                                View = reader[2].ToString(),
                                Definition = reader[3].ToString(),
                            };
                            views.Add(view.ToInQueryName(), view);
                        }
                    }
                }
            } catch (Exception exc)
            {
                _logger.JalviviaError($"Can't execute search for the view! {exc}");
                // The rethrown message names IsMatViewCreated, not this method, and keeps only the
                // original message.
                throw new Exception("Problem running: IsMatViewCreated() (" + exc.Message + ")");
            }

            // Returns false at the first expected view that is missing or has the other variant.
            // Any extra views in the database are ignored.
            foreach (PostgresViewObject pvo in existingviews)
            {
                if (!views.ContainsKey(pvo.ToInQueryName()))
                {
                    _logger.JalviviaWarning("Missing " + pvo.ToInQueryName() + " from database, will recreate all views.");
                    return false;
                }
                if (views[pvo.ToInQueryName()].Variant != pvo.Variant)
                {
                    _logger.JalviviaWarning("Wrong type, will recreate all views.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This method checks if a user is already created on the DB
        /// </summary>
        /// <returns></returns>
        private bool IsUserCreated()
        {
            // Errors are logged and reported as "not created", which makes Init try CreateUser
            // next.
            try
            {
                bool isusercreated = false;

                //get user with the username
                using (NpgsqlConnection connection = GetAdminDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand("SELECT count(*) FROM pg_catalog.pg_user WHERE usename=@username;", connection))
                    {
                        command.Parameters.AddWithValue("username", GrafanaUsername);

                        // count(*) is a bigint, so the scalar arrives as a boxed long and must be
                        // cast to long, not int.
                        isusercreated = ((long)command.ExecuteScalar()) > 0;
                    }
                }

                return isusercreated;
            } catch (Exception ex)
            {
                _logger.JalviviaError($"Can't execute search for the user! {ex}");
                return false;
            }
        }

        /// <summary>
        /// This method checks if a table is already created on the DB
        /// </summary>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public bool IsTableCreated(string tablename)
        {
            // Searches pg_tables in every schema for an exact match on the name as stored in the
            // catalog. Any error is logged and returns false.
            try
            {
                bool IsCreated = false;

                using (NpgsqlConnection connection = GetDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand("SELECT count(*) FROM pg_catalog.pg_tables WHERE tablename = @tablename;", connection))
                    {
                        command.Parameters.AddWithValue("tablename", tablename);

                        IsCreated = (long)command.ExecuteScalar() > 0;
                    }
                }

                return IsCreated;
            } catch (Exception ex)
            {
                _logger.JalviviaError("Can't execute search for the table " + tablename + "! " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// This method checks if a database is already existing on the DB
        /// </summary>
        /// <returns></returns>
        private bool IsDbCreated()
        {
            // Checks only that the main database exists; Init stops when this returns false and
            // never creates the database.
            try
            {
                bool IsCreated = false;

                using (NpgsqlConnection connection = GetAdminDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand("SELECT count(*) FROM pg_catalog.pg_database WHERE datname = @dbname ;", connection))
                    {
                        // The name is bound with an explicit varchar type rather than an inferred
                        // one.
                        command.Parameters.Add("dbname", NpgsqlTypes.NpgsqlDbType.Varchar).Value = Bootstrap.DatabaseMain.DatabaseName;

                        IsCreated = ((long)command.ExecuteScalar()) > 0;
                    }
                }

                return IsCreated;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Can't execute search for the database! {ex}");
                return false;
            }
        }

        /// <summary>
        /// This method creates a user with pre-defined settings on the DB for Grafana
        /// </summary>
        /// <returns></returns>
        private bool CreateUser()
        {
            // Sends three statements in one command: create the role with a password, grant all
            // privileges on the main database, and make the role its owner. Any exception is
            // logged as a warning and returns false.
            bool result;

            try
            {
                using (NpgsqlConnection connection = GetAdminDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand())
                    {
                        command.Connection = connection;

                        // Single quotes in the password are doubled for the SQL literal, so it's
                        // becomes 'it''s'. A null password becomes ''. The user and database names
                        // are inserted as written.
                        command.CommandText = "CREATE USER " + GrafanaUsername + " WITH ENCRYPTED PASSWORD " + "'" + (GrafanaPassword ?? string.Empty).Replace("'", "''") + "'" + " ; " +
                                              "GRANT ALL PRIVILEGES ON DATABASE " + Bootstrap.DatabaseMain.DatabaseName + " TO " + GrafanaUsername + " ; " +
                                              "ALTER DATABASE " + Bootstrap.DatabaseMain.DatabaseName + " OWNER TO " + GrafanaUsername + " ; ";
                        command.ExecuteNonQuery();
                        result = true;
                    }//NpgsqlCommand command

                    //close db connection
                    connection.Close();
                }//NpgsqlConnection connection
            }
            catch (Exception exc)
            {
                _logger.JalviviaWarning("Problem creating user (" + exc.Message + ")");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Builds a one-row sample so that CreateTablePostgresql derives the columns "id" varchar
        /// primary key, "lastupdated" timestamp(3) with time zone, and "schemahash" varchar. The
        /// sample values only decide the column types; nothing inserts them. On first run the
        /// checksum lookup fails with PSQL_OBJECT_NOT_EXIST and is treated as a change, so the
        /// table is created before its own hash row is written. Only an exception makes this return
        /// false.
        /// </summary>
        private bool CreateSchemaChecksumTable()
        {
            try
            {
                var sdm = new SQLDataModel(SchemaChecksumTableName);
                sdm.Values.Add("id", "SchemaChecksumTableName");
                sdm.Values.Add("schemahash", "NA");
                sdm.Values.Add("lastupdated", DateTime.UtcNow);

                CreateTablePostgresql(new List<SQLDataModel> { sdm }, sdm.ModelName, new Dictionary<string, List<string>>());

                return true;
            }catch(Exception ex)
            {
                _logger.JalviviaError($"Error is {ex}");
                return false;
            }
        }

        /// <summary>
        /// Delete this table from the database
        /// </summary>
        /// <param name="tablename"></param>
        public void DeleteTable(string tablename)
        {
            // Drops the vw_ view before the table. Connection errors propagate, but a failed DROP
            // TABLE is only logged.
            if (!DropView(tablename))
            {
                _logger.JalviviaWarning("Problem dropping view on " + tablename);
            }

            using (NpgsqlConnection connection = GetDbConnection())
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand("DROP TABLE " + tablename + ";", connection))
                {
                    // The statement runs asynchronously while the calling thread blocks, checking
                    // once a second until the task finishes.
                    var task = command.ExecuteNonQueryAsync();

                    while (!(task.IsCompleted))
                    {
                        Thread.Sleep(1000);
                    }

                    // A faulted or canceled task is logged with its exception and not rethrown, so
                    // callers continue as if the table were gone.
                    if (task.IsCanceled || task.IsFaulted)
                    {
                        _logger.JalviviaWarning($"Problem while deleting table {tablename} {task.Exception}");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Only tablecreatequery feeds the hash. That SQL already holds the table name, the sorted
        /// and typed column list and the index statements, so renaming, retyping, adding a column
        /// or changing an index changes the hash. The result is 96 uppercase hex characters from
        /// the 48-byte SHA-384 digest.
        /// </summary>
        public string CalculateSchemaChecksum(string tablename, string tablecreatequery)
        {
            // It is important that the signature can detect and move with table column-name change
            using (SHA384 sha = SHA384.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(tablecreatequery)));
            }
        }

        public void UpsertSchemaChecksum(string tablename, string tablecreatequery)
        {
            string query = "";
            try
            {
                // Storing the hash is an upsert on the primary key id, so each table name keeps
                // exactly one row. A null table name is stored as an empty id.
                string hash = CalculateSchemaChecksum(tablename, tablecreatequery);

                query = $"INSERT INTO public.{SchemaChecksumTableName} (id, schemahash, lastupdated ) " 
                    + "VALUES (@id, @schemahash, NOW() ) ON CONFLICT(id) DO " 
                    + "UPDATE SET id = @id, schemahash = @schemahash, lastupdated = NOW();";

                _logger.JalviviaDebug(query ?? "");

                using (NpgsqlConnection connection = GetDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand())
                    {
                        command.CommandText = query;
                        command.Connection = connection;
                        command.Parameters.AddWithValue("id", tablename ?? string.Empty);
                        command.Parameters.AddWithValue("schemahash", hash);

                        command.ExecuteNonQuery();
                    }//using connection
                }
            }
            catch (Exception exc)
            {
                // The failing SQL is attached to the exception data before the exception is
                // rethrown unchanged.
                exc.AddData_withUniqueKey("FAILING SCHEMA-CHECKSUM-QUERY", query);
                throw;
            }
        }

        /// <summary>
        /// Create table on the connected database if its not already existing
        /// </summary>
        /// <param name="referenceobject"></param>
        /// <returns>SQLUpsertStates.NEW if new, SQLUpsertStates.SAME if same, SQLUpsertStates.UPDATED if updated, SQLUpsertStates.ERROR if error</returns>
        public SQLUpsertStates CreateTablePostgresql(List<SQLDataModel> referenceobject, string tablename, Dictionary<string, List<string>> customindex, bool forcedrop = false, string customviewsql = "")
        {
            // keydict marks keys that already have a non-null sample value. akl holds keys seen so
            // far only with null values, together with their (null) types.
            Dictionary<string, bool> keydict = new();
            Dictionary<string, Type> akl = new();
            SQLUpsertStates ret = SQLUpsertStates.ERROR;

            //Flatten out all the keys
            List<KeyValuePair<string, object>> keys = new List<KeyValuePair<string, object>>();
            // For each key, the first non-null value across the rows decides the column type. A
            // key that is null in the first row can still get its type from a later row.
            foreach (SQLDataModel sdm in referenceobject)
            {
                foreach (var kv in sdm.Values)
                {
                    if (!keydict.ContainsKey(kv.Key))
                    {
                        if (!akl.ContainsKey(kv.Key))
                        {
                            akl.Add(kv.Key, kv.Value?.GetType());
                        }
                        if (kv.Value != null)
                        {
                            //Lets find us some value for our columns
                            switch (kv.Value.ToString())
                            {
                                case "_FOUND_NULL_STRING_":
                                    keys.Add(new(kv.Key, string.Empty));
                                    break;
                                case "_FOUND_NULL_DATETIME_":
                                    keys.Add(new(kv.Key, DateTime.MinValue));
                                    break;
                                case "_FOUND_NULL_INT_":
                                    keys.Add(new(kv.Key, int.MinValue));
                                    break;
                                case "_FOUND_NULL_FLOAT_":
                                    keys.Add(new(kv.Key, float.MinValue));
                                    break;
                                default:
                                    keys.Add(new(kv.Key, kv.Value));
                                    break;
                            }
                            keydict.Add(kv.Key, false);
                            // The key now has a sample, so it no longer counts as missing.
                            akl.Remove(kv.Key);
                        }
                    }
                }
                // Stops scanning rows once the number of sampled keys equals the number of keys in
                // the first row.
                if (referenceobject.First().Values.Count == keydict.Count)
                {
                    break;
                }
            }

            // A key that was null in every scanned row is logged as critical, and the method
            // throws before any SQL is built or run.
            bool addkeyerrorfound = akl.Count != 0;
            foreach (var kvp in akl)
            {
                _logger.JalviviaCritical((Exception)null, "Implementation error, we have following key not added: " + kvp.Key);
            }

            if (addkeyerrorfound)
            {
                throw new Exception("We found keys in sql table create that was not added, this is a coding error");
            }

            //Sortering av kolonnene
            keys.Sort(delegate (KeyValuePair<string, object> x, KeyValuePair<string, object> y)
            {
                return string.Compare(x.Key, y.Key, StringComparison.Ordinal);
            });

            StringBuilder columns = new StringBuilder();
            columns.Append("(");
            bool first = true;
            foreach (var key in keys)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    columns.Append(", ");
                }

                // The full .NET type name chooses the Postgres column type. Column names are
                // lowercased and double-quoted, so an Int32 value under "Count" becomes "count"
                // integer.
                var s = key.Value?.GetType().ToString();

                if (string.IsNullOrEmpty(s)) { s = "null"; };

                switch (s)
                {
                    case "null":
                        columns.Append($"\"{key.Key.ToLower()}\" varchar");
                        break;
                    case "System.Boolean":
                        columns.Append($"\"{key.Key.ToLower()}\" boolean");
                        break;
                    case "System.String":
                        columns.Append($"\"{key.Key.ToLower()}\" varchar");
                        break;
                    case "System.Int32":
                        columns.Append($"\"{key.Key.ToLower()}\" integer");
                        break;
                    case "System.Double":
                        columns.Append($"\"{key.Key.ToLower()}\" double precision");
                        break;
                    case "System.DateTime":
                        columns.Append($"\"{key.Key.ToLower()}\" timestamp(3) with time zone");
                        break;
                    // Matched by type name string only, so these types need no reference from this
                    // assembly and are both stored as text columns.
                    case "Raubtier.Skynet.SkynetLink":
                        columns.Append($"\"{key.Key.ToLower()}\" varchar");
                        break;
                    case "SynergyInterCom.Data.SerializableList":
                        columns.Append($"\"{key.Key.ToLower()}\" varchar ARRAY");
                        break;
                    default:
                        // Any other type, such as Int64 or decimal, aborts the whole call before
                        // the database is touched.
                        throw new Exception($"[{tablename}] Unsupported type: {key.Value.GetType()} for key {key.Key.ToLower()}");
                }
                // A key named id, in any letter case, becomes the primary key.
                if (key.Key.ToLower() == "id")
                {
                    columns.Append(" primary key");
                }
            }
            columns.Append(")");

            // IF NOT EXISTS makes this statement a no-op when the table was kept. For example:
            // CREATE TABLE IF NOT EXISTS t ("age" integer, "id" varchar primary key);
            string createquery = $"CREATE TABLE IF NOT EXISTS {tablename} {columns.ToString()};";
            string indexquery = GenerateIndexQuery(customindex, tablename);
            // The index SQL is part of the hashed text, so changing the custom indexes alone also
            // forces a drop and recreate.
            string wholequery = createquery + indexquery;

            //If there is a change that world have changed schema or if there is forcedrop, we will recreate it all
            if (IsTableSchemaChanged(tablename, wholequery) | forcedrop)
            {
                // Old indexes are dropped by name first. DeleteTable then removes the view and the
                // table, along with all of their rows.
                DropIndexes(customindex, tablename);

                _logger.JalviviaInformation($"[{tablename}] Schema of table {tablename} has changed, need to drop and recreate the table (force drop: {forcedrop})");
                if (IsTableCreated(tablename))
                {
                    DeleteTable(tablename);
                    ret = SQLUpsertStates.UPDATED;
                }
                else
                {
                    ret = SQLUpsertStates.NEW;
                }
            }
            else
            {
                // SAME leaves the existing table, its data, its indexes and its view untouched.
                ret = SQLUpsertStates.SAME;
            }

            try
            {
                using (NpgsqlConnection cmdcreateconnection = GetDbConnection())
                {
                    cmdcreateconnection.Open();
                    using (NpgsqlCommand exectable = new NpgsqlCommand())
                    {
                        exectable.CommandText = createquery;
                        exectable.Connection = cmdcreateconnection;
                        exectable.Parameters.AddWithValue("p", "public." + tablename);
                        exectable.ExecuteNonQuery();
                    }//using connection
                }
            }
            catch (Exception exc)
            {
                exc.AddData_withUniqueKey("TABLENAME", tablename);
                exc.AddData_withUniqueKey("FALING QUERY", createquery);

                _logger.JalviviaError(exc, "Failed when trying to create table.");
                // A failed create is logged and reported as ERROR, and the method carries on to
                // store the checksum.
                ret = SQLUpsertStates.ERROR;
            }

            //Always update the checksum
            UpsertSchemaChecksum(tablename, wholequery);

            //Create indexes and view for new or recreated tables
            try
            {
                // Indexes and the view are built only for tables that were just created or
                // recreated. A kept table keeps the ones it already has.
                if (ret == SQLUpsertStates.NEW || ret == SQLUpsertStates.UPDATED)
                {
                    CreateIndexes(customindex, tablename);
                    CreateView(tablename, customviewsql);
                }
            }
            catch (Exception exc)
            {
                exc.AddData_withUniqueKey("TABLENAME", tablename);

                _logger.JalviviaError(exc, "Failed when trying to create index/view.");
                // CreateIndexes and CreateView rethrow their failures, and those failures end up
                // here as ERROR.
                ret = SQLUpsertStates.ERROR;
            }
            return ret;
        }

        /// <summary>
        /// Builds one CREATE INDEX statement per entry, using the key as the index name and the
        /// columns joined without spaces. For example, {"ix_t": ["a","b"]} on table t gives "CREATE
        /// INDEX ix_t ON t (a,b);". An empty dictionary gives an empty string.
        /// </summary>
        public string GenerateIndexQuery(Dictionary<string, List<string>> customindexes, string tablename)
        {
            StringBuilder query = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> kv in customindexes)
            {
                query.Append($"CREATE INDEX {kv.Key} ON {tablename} ({string.Join(",", kv.Value)});");
            }
            return query.ToString();
        }

        public bool DropIndexes(Dictionary<string, List<string>> customindexes, string tablename)
        {
            // One connection is shared by all drops and opened lazily, so an empty dictionary
            // never opens it.
            using (NpgsqlConnection indexConnection = GetDbConnection())
            {
                foreach (KeyValuePair<string, List<string>> kv in customindexes)
                {
                    // Each drop has its own try block, so one failing index is logged and the
                    // remaining indexes are still dropped. The method returns true in every case.
                    try
                    {
                        if (indexConnection.State != System.Data.ConnectionState.Open)
                        {
                            indexConnection.Open();
                        }
                        using (NpgsqlCommand indexquery = new NpgsqlCommand())
                        {
                            indexquery.CommandText = "DROP INDEX IF EXISTS " + kv.Key + ";";
                            indexquery.Connection = indexConnection;
                            indexquery.ExecuteNonQuery();
                        }//using indexquery
                    }//try
                    catch (Exception exc)
                    {
                        _logger.JalviviaWarning($"Failed with '{exc.Message}', when trying to drop the INDEX {kv.Key}.");
                    }//catch
                }
            }
            return true;
        }

        private string GenerateViewName(string tablename)
        {
            // Derives the view name, so table orders has the view vw_orders.
            return "vw_" + tablename;
        }

        /// <summary>
        /// Always targets the public schema. Errors are logged as warnings, and the result is true
        /// either way.
        /// </summary>
        public bool DropView(string tablename)
        {
            string viewname = GenerateViewName(tablename);
            StringBuilder viewquery = new StringBuilder();
            viewquery.Append($"DROP VIEW IF EXISTS public.{viewname};");

            using (NpgsqlConnection viewConnection = GetDbConnection())
            {
                try
                {
                    viewConnection.Open();
                    using (NpgsqlCommand createview = new NpgsqlCommand())
                    {
                        createview.CommandText = viewquery.ToString();
                        createview.Connection = viewConnection;
                        createview.ExecuteNonQuery();
                    }
                }
                catch (Exception exc)
                {
                    _logger.JalviviaWarning($"Failed with '{exc.Message}' when trying to drop the view public.{viewname}.");
                }
            }
            return true;
        }

        public bool CreateView(string tablename, string customviewsql)
        {
            StringBuilder viewquery = new StringBuilder();
            // The default view selects every column of the table. Custom SQL is used verbatim, but
            // the GRANT always names public.vw_<table>, so custom SQL must create a view with that
            // exact name.
            if (string.IsNullOrEmpty(customviewsql))
            {
                viewquery.Append($"CREATE OR REPLACE VIEW public.{GenerateViewName(tablename)} AS ");
                viewquery.Append($"SELECT * FROM {tablename};");
                viewquery.Append($"GRANT ALL ON TABLE public.{GenerateViewName(tablename)} TO {GrafanaUsername};");
            }
            else
            {
                viewquery.Append(customviewsql);
                viewquery.Append($"GRANT ALL ON TABLE public.{GenerateViewName(tablename)} TO {GrafanaUsername};");
            }

            string viewquerystring = viewquery.ToString();

            using (NpgsqlConnection viewConnection = GetDbConnection())
            {
                try
                {
                    viewConnection.Open();
                    using (NpgsqlCommand createviewquery = new NpgsqlCommand(viewquerystring, viewConnection))
                    {
                        createviewquery.ExecuteNonQuery();
                    }
                }
                catch (Exception exc)
                {
                    // The full view SQL is attached to the exception before it is rethrown to
                    // CreateTablePostgresql.
                    exc.AddData_withUniqueKey("FAILING VIEW-QUERY", viewquerystring);
                    throw;
                }
            }

            return true;
        }
        /// <summary>
        /// Sends all index statements as one batch. With no custom indexes it returns true without
        /// connecting.
        /// </summary>
        public bool CreateIndexes(Dictionary<string, List<string>> customindexes, string tablename)
        {
            string query = GenerateIndexQuery(customindexes, tablename);

            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            using (NpgsqlConnection indexConnection = GetDbConnection())
            {
                try
                {
                    indexConnection.Open();
                    using (NpgsqlCommand kvquery = new NpgsqlCommand(query, indexConnection))
                    {
                        kvquery.ExecuteNonQuery();
                    }//using kvquery
                }
                catch (Exception exc)
                {
                    var q = string.IsNullOrWhiteSpace(query) ? "[EMPTY]" : query;
                    exc.AddData_withUniqueKey("FAILING INDEX-QUERY", q);
                    // Records how many indexes were requested alongside the failing SQL, then
                    // rethrows.
                    exc.AddData_withUniqueKey("NUMBER OF CUSTOMINDEXES", customindexes.Count);
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when the stored hash differs from the hash of the given SQL. A missing row
        /// leaves schemahash empty and so counts as a change. A missing checksum table
        /// (PSQL_OBJECT_NOT_EXIST) and any other Postgres error also return true. Exceptions that
        /// are not PostgresException propagate.
        /// </summary>
        public bool IsTableSchemaChanged(string tablename, string tablecreatequery)
        {
            try
            {
                string hash = CalculateSchemaChecksum(tablename, tablecreatequery);
                string checksumquery = $"SELECT schemahash FROM {SchemaChecksumTableName} WHERE id = @id;";

                using (NpgsqlConnection connection = GetDbConnection())
                {
                    connection.Open();
                    using (NpgsqlCommand command = new NpgsqlCommand(checksumquery, connection))
                    {
                        command.Parameters.AddWithValue("id", tablename ?? string.Empty);
                        using (NpgsqlDataReader rdr = command.ExecuteReader(System.Data.CommandBehavior.Default))
                        {
                            string schemahash = string.Empty;
                            // The id is the primary key, so at most one row is read.
                            while (rdr.Read())
                            {
                                schemahash = rdr[0].ToString();
                            }

                            // Both hashes are uppercase hex from the same function, so an ordinal
                            // comparison is enough.
                            return hash != schemahash;
                        }//using rdr
                    }//using command
                }
            } catch (PostgresException ex)
            {
                if (ex.SqlState == PSQL_OBJECT_NOT_EXIST)
                {
                    return true;
                }
                _logger.JalviviaWarning($"[{tablename}] {ex.SqlState} {ex.IsTransient} {ex.ErrorCode} {ex.SqlState}");
                return true;
            }
        }//IsTableSchemaChanged

        /// <summary>
        /// Runs three steps in order: require the main database, ensure the role, then ensure the
        /// checksum table. It returns false at the first step that fails, and it is safe to call
        /// repeatedly.
        /// </summary>
        public bool Init()
        {
            if (!IsDbValid)
            {
                if (!IsDbCreated())
                {
                    return false;
                }
                else
                {
                    IsDbValid = true;
                }
            }

            if (!IsUserValid)
            {
                if (!IsUserCreated())
                {
                    // After a successful CreateUser, IsUserValid stays false. The next Init
                    // therefore queries again, finds the role and only then sets the flag.
                    if (!CreateUser())
                    {
                        return false;
                    }
                }
                else
                {
                    IsUserValid = true;
                }
            }

            // This step runs on every Init. IF NOT EXISTS and the hash comparison keep the table
            // and its rows as they are when nothing changed.
            if (!CreateSchemaChecksumTable())
            {
                return false;
            }

            return true;
        }

        #region NESTED CLASSES

        /// <summary>
        /// One row of the view listing in IsAllMatViewCreated, or an expected view supplied by a
        /// caller. Variant holds "view" or "matview".
        /// </summary>
        public class PostgresViewObject
        {
            #region Variables

            public string? Variant;
            public string? Schema;
            public string? View;
            public string? Definition;

            #endregion Variables

            #region Ctor

            /// <summary>
            /// Leaves Variant and Definition null, so a comparison against a listed view fails
            /// unless Variant is set afterwards.
            /// </summary>
            public PostgresViewObject(string schema, string view)
            {
                Schema = schema;
                View = view;
            }

            public PostgresViewObject()
            {
            }//Ctor

            #endregion Ctor

            #region Methods

            /// <summary>
            /// Builds the lookup key, such as public.vw_orders. A null part becomes empty, so a
            /// null Schema gives ".vw_orders".
            /// </summary>
            public string ToInQueryName()
            {
                return Schema + "." + View;
            }//ToInQueryName

            #endregion Methods
        }//class PostgresViewObject

        /// <summary>
        /// Returned by CreateTablePostgresql. NEW means the table did not exist, UPDATED means it
        /// was dropped and recreated, SAME means the hash matched, and ERROR means the create,
        /// index or view step failed.
        /// </summary>
        public enum SQLUpsertStates
        {
            NEW,
            UPDATED,
            SAME,
            ERROR
        }//enum SQLUpsertStates

        #endregion NESTED CLASSES
    }
}
#endregion SQL handling
