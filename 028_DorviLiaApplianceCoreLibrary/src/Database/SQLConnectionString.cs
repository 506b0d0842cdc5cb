using Npgsql;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using System;
using System.IO;
using System.Web;
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.Database
{
    public static class SQLConnectionString
    {
        /// <summary>
        /// The file is looked up in Path.GetTempPath(). OverrideFileWithPath is a public mutable
        /// static, so reassigning it redirects every later lookup, and setting it null or empty
        /// turns the override check off.
        /// </summary>
        private static string _overrideFileName = "sqlconnectionstringoverride.json"; //DEV/TESTING help for overriding entirely from a filename, in the localtempfolder
        private static string _overrideFolder = Path.GetTempPath();
        public static string OverrideFileWithPath = Path.Combine(_overrideFolder, _overrideFileName);

        /// <summary>
        /// Starts at DateTime.MinValue so the first check always rereads; it only moves forward
        /// after the file has parsed into a non-null object.
        /// </summary>
        private static DateTime _lastRead = DateTime.MinValue;
        /// <summary>
        /// Holds the last parsed override values, shared between readAndParseOverrideFile and
        /// mappingOverrideValues.
        /// </summary>
        private static _sqlOverrideProperties _response;

        /// <summary>
        /// Builds a throwaway bootstrap instead of loading one from disk, so only these arguments
        /// plus the defaults ConstructorDefaultvaluesNoFileload sets reach the string. The default
        /// write buffer of 131072 bytes is 128 KiB; the timeouts and idle lifetime are in seconds.
        /// </summary>
        public static string Create(string host, string username, string password, string dbname, bool isssl, string applicationname, int port = 5432,
            int writeBufferSize = 131072, int connectionIdleLifetime = 90, int timeout = 15, int commandTimeout = 25, int maxPoolSize = 30)
        {
            var systemBootstrap = BootstrapHelper.ConstructorDefaultvaluesNoFileload();
            systemBootstrap.DatabaseHostname = host;
            systemBootstrap.DatabasePort = port;
            systemBootstrap.DatabaseTLS = isssl;
            systemBootstrap.ConfiguredRole = BootstrapPersistentData.Role.MASTER;
            systemBootstrap.DatabaseMain.DatabaseName = dbname;
            systemBootstrap.DatabaseMain.DatabaseUsername = username;
            systemBootstrap.DatabaseMain.DatabasePasswordDecrypted = password;

            // Fixes pooling on, a minimum pool of 0 and pruning every 10 seconds, with no
            // transaction enlistment. No StigHelper is passed, so CreateInternal builds a default
            // one when isssl is true.
            return CreateInternal(systemBootstrap, applicationname, dbname, writeBufferSize, connectionIdleLifetime, timeout, commandTimeout, maxPoolSize, 0, 10, true, null);
        }

        /// <summary>
        /// maxPoolSize and minPoolSize only take effect for MainApplicationDB; the other three
        /// branches pass a fixed 30 and 0. Every branch signs in with the DatabaseMain username,
        /// password and client certificate, because CreateInternal reads those regardless of the
        /// database name.
        /// </summary>
        public static string CreateNew(BootstrapPersistentData bootstrappersistentdata, string applicationname, DatabasetypeEnum dbType = DatabasetypeEnum.MainApplicationDB,
            int writeBufferSize = 131072, int connectionIdleLifetime = 90, int timeout = 15, int commandTimeout = 25, int maxPoolSize = 30, int minPoolSize = 0, bool useConnectionPooling = true, bool useConnectionOverride = true, IStigHelper stigHelper = null, bool needsTransactionCommitScope = false)
        {
            switch (dbType)
            {
                case DatabasetypeEnum.MainApplicationDB:
                    // The ?. chain keeps this line from throwing, but a null bootstrap still
                    // throws in CreateInternal at its first dereference. A null DatabaseName falls
                    // back there to the same DatabaseMain.DatabaseName.
                    return CreateInternal(bootstrappersistentdata, applicationname, bootstrappersistentdata?.DatabaseMain?.DatabaseName, writeBufferSize,
                        connectionIdleLifetime, timeout, commandTimeout, maxPoolSize, minPoolSize, 10, useConnectionPooling, stigHelper, needsTransactionCommitScope);
                case DatabasetypeEnum.Template1:
                    return CreateInternal(bootstrappersistentdata, applicationname, "template1", writeBufferSize,
                        connectionIdleLifetime, timeout, commandTimeout, 30, 0, 10, useConnectionPooling, stigHelper, needsTransactionCommitScope);
                case DatabasetypeEnum.Postgres:
                    return CreateInternal(bootstrappersistentdata, applicationname, "postgres", writeBufferSize,
                        connectionIdleLifetime, timeout, commandTimeout, 30, 0, 10, useConnectionPooling, stigHelper, needsTransactionCommitScope);
                case DatabasetypeEnum.Keycloak: // Keycloak needs its own DB access because otherwise it creates a schema in the synergy main db
                    // Falls back to "keycloak" when the bootstrap has no Keycloak section or no
                    // name in it.
                    return CreateInternal(bootstrappersistentdata, applicationname, bootstrappersistentdata?.DatabaseKeycloak?.DatabaseName ?? "keycloak", writeBufferSize,
                        connectionIdleLifetime, timeout, commandTimeout, 30, 0, 10, useConnectionPooling, stigHelper, needsTransactionCommitScope);    
                case DatabasetypeEnum.DBTYPE_NOT_APPLICABLE:
                // DBTYPE_NOT_APPLICABLE and any unlisted enum value end here with a plain
                // Exception.
                default:
                    throw new Exception($"Creating a connectionstring is not possible when the databasetype is {dbType}, since we do not know which database to go against.");
            }
        }

        /// <summary>
        /// A databasename of null means DatabaseMain.DatabaseName. Timeouts, lifetimes and the
        /// pruning interval are passed straight to Npgsql, which reads them as seconds, and the
        /// buffer size as bytes.
        /// </summary>
        private static string CreateInternal(BootstrapPersistentData bootstrappersistentdata, string applicationname, string databasename, int writeBufferSize = 131072,
            int connectionIdleLifetime = 90, int timeout = 15, int commandTimeout = 25, int maxPoolSize = 30, int minPoolSize = 0, int connectionPruningInterval = 10, bool useConnectionPooling = true, IStigHelper stigHelper = null, bool needsTransactionCommitScope = false)
        {
            // With MaxAutoPrepare 50 and AutoPrepareMinUsages 5, Npgsql prepares a SQL statement
            // on the server once it has run 5 times on a connection, keeping at most 50 such
            // statements per connection.
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = bootstrappersistentdata.DatabaseHostname,
                Port = bootstrappersistentdata.DatabasePort,
                ApplicationName = applicationname,
                Username = bootstrappersistentdata.DatabaseMain.DatabaseUsername,
                Password = bootstrappersistentdata.DatabaseMain.DatabasePasswordDecrypted,
                SslCertificate = bootstrappersistentdata.DatabaseMain.DatabaseClientCertificatePath,
                SslKey = bootstrappersistentdata.DatabaseMain.DatabaseClientCertificateKeyPath,
                WriteBufferSize = writeBufferSize,
                ConnectionIdleLifetime = connectionIdleLifetime,
                CommandTimeout = commandTimeout,
                Timeout = timeout,
                Pooling = useConnectionPooling,
                MaxPoolSize = maxPoolSize,
                MinPoolSize = minPoolSize,
                ConnectionPruningInterval = connectionPruningInterval,
                MaxAutoPrepare = 50,
                AutoPrepareMinUsages = 5,
            };

            // Connections opened inside a TransactionScope take part in it.
            if (needsTransactionCommitScope)
                csb.Enlist = true;

            // Only null selects the main database name; an empty string is kept as given.
            if (databasename != null)
            {
                csb.Database = databasename;
            }
            else
            {
                csb.Database = bootstrappersistentdata.DatabaseMain.DatabaseName;
            }

            if (bootstrappersistentdata.DatabaseTLS)
            {
                csb.SslMode = SslMode.Require;
                // Revocation checking stays off unless the CERTIFICATE_REVOCATION_CHECK
                // environment variable reads as true; the default passed is false.
                csb.CheckCertificateRevocation = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);

                // Creates a StigHelper only when the caller supplied none.
                stigHelper ??= new StigHelper();
                
                if (stigHelper.IsStigModeEnabled())
                {
                    // VerifyFull makes Npgsql validate the server certificate against
                    // DatabaseRootCertificatePath and check that it matches the host name.
                    csb.SslMode = SslMode.VerifyFull;
                    csb.RootCertificate = bootstrappersistentdata.DatabaseRootCertificatePath;
                }
            }
            else
            {
                // Without DatabaseTLS, SSL is switched off outright, so a server that requires SSL
                // refuses the connection.
                csb.SslMode = SslMode.Disable;
            }

            // The returned string contains the decrypted password in plain text.
            var res = csb.ToString();

            return res;
        }

        //Helptools in case we need to have some property locally mamnaged depending on environment, mainly for test and on premise client solution debugging.
        //Idea is that the json file must exist in the temp folder, manually created, and then the process will read this file with the connctionstring params.
        //PROD and staging should never be exposed to this mannual inspection file.
        //Return the connectionobject input if no override.
        private static NpgsqlConnectionStringBuilder overrideConnectionstrSettingsfromFile(NpgsqlConnectionStringBuilder constr)
        {
            // Returns the builder untouched when it is null or no path is set. File values are
            // applied only on calls where shouldRereadFile reports a change or an expired
            // 30-second window. Calls in between get the builder back without the file's values,
            // even though _response still holds them.
            if (constr == null || string.IsNullOrEmpty(OverrideFileWithPath)) return constr;

            if (File.Exists(OverrideFileWithPath) && shouldRereadFile(OverrideFileWithPath))
            {
                Console.WriteLine("****** Using sql override file ********* " + OverrideFileWithPath);
                constr = readAndParseOverrideFile(constr);
            }

            return constr;
        }

        private static NpgsqlConnectionStringBuilder readAndParseOverrideFile(NpgsqlConnectionStringBuilder constr)
        {
            try
            {
                // The whole file is deserialized on each reread and replaces _response, including
                // with null.
                _response = JsonConvert.DeserializeObject<_sqlOverrideProperties>(File.ReadAllText(OverrideFileWithPath));

                // A file containing just null deserializes to null; the builder is returned and
                // _lastRead stays put, so the next call reads the file again.
                if (_response == null) return constr;

                constr = mappingOverrideValues(constr);
                // _lastRead is stamped only after mapping succeeds, so a file that fails to parse
                // is retried on every call.
                _lastRead = DateTime.UtcNow;

            }
            catch (JsonException e)
            {
                // Both catches log and fall through to return the builder, so no read or parse
                // error reaches the caller.
                Console.WriteLine($"Failed parsing overridefile: {e}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error reading SQL connection override file. Error ignored: {e}");
            }

            return constr;
        }

        /// <summary>
        /// Example: the file is written at 10:00:00 and read at 10:00:05. Its write time is not
        /// newer, so this returns false until just after 10:00:35, then true. Saving the file again
        /// at 10:00:10 makes it true at once.
        /// </summary>
        private static bool shouldRereadFile(string _path)
        {
            if (File.GetLastWriteTimeUtc(_path) > _lastRead)
            {
                Console.WriteLine("Override file changed");
                return true; //We abslutely need to reread the file because of changes
            }
            else
            {
                return _lastRead.Add(TimeSpan.FromSeconds(30)) < DateTime.UtcNow; //We need to reread the file because it has expired
            }
        }

        /// <summary>
        /// Copies only the settings present in the JSON; absent ones keep the builder's existing
        /// value. It reads the static _response, so it must run after a non-null parse, and it
        /// mutates and returns the same builder.
        /// </summary>
        private static NpgsqlConnectionStringBuilder mappingOverrideValues(NpgsqlConnectionStringBuilder constr)
        {
            if (_response.pooling.HasValue)
            {
                constr.Pooling = _response.pooling.Value;
            }

            if (_response.minPoolSize.HasValue)
            {
                constr.MinPoolSize = _response.minPoolSize.Value;
                Console.WriteLine($"min pool override {constr.MinPoolSize}");
            }
            if (_response.maxPoolSize.HasValue)
            {
                constr.MaxPoolSize = _response.maxPoolSize.Value;
                Console.WriteLine($"max pool override {constr.MaxPoolSize}");
            }
            if (_response.connectionIdleLifetime.HasValue)
            {
                constr.ConnectionIdleLifetime = _response.connectionIdleLifetime.Value;
                Console.WriteLine($"connectionIdleLifetime override {constr.ConnectionIdleLifetime}");
            }
            if (_response.connectionPruningInterval.HasValue)
            {
                constr.ConnectionPruningInterval = _response.connectionPruningInterval.Value;
                Console.WriteLine($"connectionPruningInterval override {constr.ConnectionPruningInterval}");
            }

            if (_response.commandTimeout.HasValue)
            {
                constr.CommandTimeout = _response.commandTimeout.Value;
                Console.WriteLine($"CommandTimeout override {constr.CommandTimeout}");
            }

            return constr;
        }
        
        /// <summary>
        /// Returns three entries: the URI, the combined flag string, and the script path.
        /// scriptfile2run defaults to an empty string, which still fills the third slot.
        /// </summary>
        public static string[] GetConnectionstringArgumentsForRunningsqlscriptfiles(BootstrapPersistentData db, string scriptfile2run = "")
        {
            // Each part is URL-encoded so that characters such as '@', ':' or '/' in a password
            // cannot break the URI; for example "p@ss" becomes "p%40ss". HttpUtility.UrlEncode
            // also turns a space into '+'. The port is an int and is inserted as is.
            var host = HttpUtility.UrlEncode(db.DatabaseHostname);
            var dbname = HttpUtility.UrlEncode(db.DatabaseMain.DatabaseName);
            var username = HttpUtility.UrlEncode(db.DatabaseMain.DatabaseUsername);
            var password = HttpUtility.UrlEncode(db.DatabaseMain.DatabasePasswordDecrypted);

            var arguments = new string[] {
                $"postgresql://{username}:{password}@{host}:{db.DatabasePort}/{dbname}",
                "-nAtbf",
                scriptfile2run,
            };

            return arguments;
        }
    }

    /// <summary>
    /// The JSON keys use Npgsql's connection-string keyword spellings. Json.NET still fills the
    /// internal setters because each property carries JsonProperty. Every property is nullable, so
    /// a missing key stays null and is skipped; for example {"Maximum Pool Size": 50} changes only
    /// MaxPoolSize.
    /// </summary>
    public class _sqlOverrideProperties
    {
        [JsonProperty("Pooling")]
        internal bool? pooling { get; set; }

        [JsonProperty("Maximum Pool Size")]
        internal int? maxPoolSize { get; set; }
        [JsonProperty("Minimum Pool Size")]
        internal int? minPoolSize { get; set; }
        [JsonProperty("Connection Idle Lifetime")]
        internal int? connectionIdleLifetime { get; set; }
        [JsonProperty("Connection Pruning Interval")]
        public int? connectionPruningInterval { get; set; }

        [JsonProperty("Command Timeout")]
        internal int? commandTimeout { get; set; }
    }
}
