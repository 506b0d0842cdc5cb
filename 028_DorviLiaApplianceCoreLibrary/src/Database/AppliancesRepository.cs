/*
 * Stores appliance records and their load snapshots in PostgreSQL through Dapper, opening a fresh
 * connection from the injected factory for each query. Save turns an Appliance into the private
 * row type and compares it with the stored row for the same machine name. If the two match it only
 * refreshes the timestamp; otherwise it runs an INSERT ... ON CONFLICT upsert, and in both cases
 * it then inserts the detached load list. Fetch_ALL and Fetch map rows back into Appliance
 * objects, decode the comma-separated roles and the JSON columns, and attach load rows by machine
 * name. Purge deletes load rows and appliance rows older than three hours and logs failures
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models.Appliances;
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;
using DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;
using DorviLia.Appliance.Core.Library.Models.Appliances.Donmordgudstates;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database;
using Appliance = DorviLia.Appliance.Core.Library.Models.Appliances.Appliance;

public class AppliancesRepository
{
    private readonly ILogger<AppliancesRepository> _logger;

    private IDbConnectionFactory DbConnectionFactory { get; }


    public AppliancesRepository(IDbConnectionFactory dbConnectionFactory, ILogger<AppliancesRepository> logger)
    {
        DbConnectionFactory = dbConnectionFactory;
        _logger             = logger;
    }


    /// <summary>
    /// Returns true when either the schema or the appliances table is absent, checking the schema
    /// first so the table lookup only runs against an existing schema.
    /// </summary>
    public bool isAppliancesTableMissing()
    {
        if (!DatabaseHelper.isScemaInDatabase(DbConnectionFactory, "telvaro")) return true;
        if (!DatabaseHelper.isTableInSchema(DbConnectionFactory, "telvaro", "appliances")) return true;
        return false;
    }


    /// <summary>
    /// The caller's appliance is changed: with clearLoadinfo true its Loadinfo list ends up empty
    /// after the call, because the load rows are written separately and are not a column of the
    /// appliances table.
    /// </summary>
    public void Save(Appliance appliance, bool clearLoadinfo = true)
    {
        var a = appliance;
        // Without clearLoadinfo this is the appliance's own list, so the same items are inserted
        // and the appliance keeps them.
        var loadinfos = a.Loadinfo;

        if (clearLoadinfo)
        {
            //Take a backup copy of the loadinfos, since we are using the existing list, to save them
            loadinfos = a.Loadinfo.Select(l => l.Clone())
                          .ToList();

            //Clear the actual appliance-instance load-list, since we have handled it separately (we should never update the appliance-table with loadinfo, since it is not a column)
            appliance.Loadinfo.Clear();
        }


        // Update or insert the appliancerow
        var existing = Fetch_byMachinename(a.MachineName);

        // Special case: Remove, if exists, the old row with that MAC+IP to handle that an appliance has changed HOSTNAME
        if (existing == null && !string.IsNullOrWhiteSpace(appliance.MacAddress) && !string.IsNullOrWhiteSpace(appliance.IpAddress))
        {
            // Reached only when no row has this machine name; deleting every row with the same MAC
            // and IP stops a renamed appliance from leaving its old row behind, and the log line
            // is written only if at least one row was deleted.
            var deleted = TryDelete_byMacAndIp(appliance.MacAddress!, appliance.IpAddress!);
            if (deleted) _logger.JalviviaInformation($"Removed old row for this appliance by MAC + IP in the APPLIANCES-table, since the appliance has changed HOSTNAME to '{appliance.MachineName}'.");
        }

        // Map to the new row
        var dbrow = New_dbrow(a, existing);

        // isIdentical ignores created and updated, so an unchanged appliance costs one UPDATE of
        // the updated column instead of a full upsert; either way updated becomes Now().
        if (existing != null && existing.isIdentical(dbrow)) UpdateTimestamp(a.MachineName);
        else Upsert(dbrow);


        // Write the loadinfos-list
        SaveLoadinfo(loadinfos);
    }


    /// <summary>
    /// Returns false for a null or empty list without opening a connection; otherwise Dapper runs
    /// the insert once per item, and the result is true when at least one row was inserted, since a
    /// repeated machine_name and snapshot_time pair is skipped by DO NOTHING.
    /// </summary>
    private bool SaveLoadinfo(List<LoadinfoItem>? loadinfos)
    {
        bool success;
        if (loadinfos?.Count > 0)
        {
            using IDbConnection conn = DbConnectionFactory.GetDbConnection();
            success = conn.Execute(SQL_INSERT_LOADINFOS, loadinfos) > 0;
        }
        else
        {
            return false;
        }

        return success;
    }


    public List<Appliance> Fetch_ALL(bool includeLoad = true, bool onlyRecentlySeen = false)
    {
        List<DbRowAppliances>? result = null;


        StringBuilder sb = new StringBuilder(DbRowAppliances.SQL_GET_ALL);

        // Appends a WHERE clause so that only appliances whose updated value lies within the last
        // 60 seconds of the database clock are returned; a row touched 90 seconds ago is left out.
        if (onlyRecentlySeen) sb.Append(DbRowAppliances.SQL_RECENT);

        using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
        {
            result = conn.Query<DbRowAppliances>(sb.ToString())
                         .ToList();
        }

        if (result?.Count > 0)
        {
            var allAppliances = result.Select(r => Map_dbRow_as_appliance(r))
                                      .ToList();

            // Fetch and inject the loadinfos
            if (includeLoad)
            {
                List<LoadinfoItem> allLoadinfos;
                using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
                {
                    // Reads at most the 10000 newest load rows across all machines in one query
                    // and splits them per appliance in memory, so a machine's rows older than that
                    // shared window are not attached.
                    allLoadinfos = conn.Query<LoadinfoItem>(SQL_FULL_FETCH_LAST_10_000_LOADINFOS)
                                       .ToList();
                }


                foreach (var appliance in allAppliances)
                {
                    // Each appliance gets its own list, which is empty when none of the fetched
                    // rows carry its machine name.
                    appliance.Loadinfo = allLoadinfos.Where(l => l != null && l.Machine_name == appliance.MachineName)
                                                     .ToList();
                }
            }

            // Return the new objects
            return allAppliances;
        }

        // Callers get an empty list, never null, when the table has no matching rows.
        return [];
    }


    public Appliance? Fetch(string machineName)
    {
        Appliance? result = null;

        using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
        {
            // Two statements run in one round trip: first the appliance row, then its load rows,
            // read in that order from the same reader.
            using var multiple = conn.QueryMultiple(SQL_FULL_FETCH_BY_MACHINENAME, new {MachineName = machineName});

            // DBRow for Appliance
            var dbRow = multiple.Read<DbRowAppliances>()
                                .FirstOrDefault();
            // When no appliance row matches, the second result set is never read and null is
            // returned.
            if (dbRow != null)
            {
                result          = Map_dbRow_as_appliance(dbRow);
                result.Loadinfo = multiple.Read<LoadinfoItem>()
                                          .ToList();
            }
        }

        return result;
    }


    private DbRowAppliances? Fetch_byMachinename(string machinename)
    {
        var p = new
        {
            MachineName = machinename
        };

        using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
        {
            // SingleOrDefault gives null when no row matches and throws if more than one row
            // shares the machine name.
            return conn.Query<DbRowAppliances>(DbRowAppliances.SQL_GET_BY_MACHINENAME, p)
                       .SingleOrDefault();
        }
    }


    private bool UpdateTimestamp(string machinename)
    {
        var p = new
        {
            MachineName = machinename
        };

        using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
        {
            // True only when exactly one row was touched; false when the machine name is absent.
            return conn.Execute(DbRowAppliances.SQL_UPDATE_UPDATED_TIMESTAMP, p) == 1;
        }
    }


    private bool Upsert(DbRowAppliances row)
    {
        using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
        {
            // On a machine_name conflict every column except created is overwritten, and the SQL
            // sets created and updated with Now() instead of using the row's own timestamps.
            return conn.Execute(DbRowAppliances.SQL_UPSERT, row) == 1;
        }
    }


    public bool TryDelete(string machineName)
    {
        var p = new
        {
            MachineName = machineName
        };

        using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
        {
            // True only when exactly one row with that machine name was deleted.
            return conn.Execute(DbRowAppliances.SQL_DELETE_BY_MACHINENAME, p) == 1;
        }
    }


    public bool TryDelete_byMacAndIp(string macAddress, string ipAddress)
    {
        var p = new
        {
            MacAddress = macAddress,
            IpAddress = ipAddress
        };

        using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
        {
            // Unlike TryDelete, any count above zero counts as success, since several rows can
            // share a MAC and IP.
            return conn.Execute(DbRowAppliances.SQL_DELETE_BY_MAC_AND_IP, p) > 0;
        }
    }


    /// <summary>
    /// Column-for-column shape of an appliances row, whose property names match the SQL columns and
    /// parameters so that Dapper can map them by name; roles holds comma-separated enum names,
    /// while services and database_context hold JSON text.
    /// </summary>
    private class DbRowAppliances : IEquatable<DbRowAppliances>
    {
        public const string SQL_GET_ALL    = "SELECT created, updated, machine_name, mac_address, ip_address, veldelor_version, appliance_type, roles, services, os_version, total_processors, total_cpucores, ram_in_gb, database_context, dmg_state, debug_mode FROM telvaro.appliances";
        /// <summary>
        /// Appended directly to SQL_GET_ALL, so it must begin with a space.
        /// </summary>
        public const string SQL_RECENT     = " WHERE updated BETWEEN now() - INTERVAL '60 SECONDS' AND now()";
        public const string SQL_GET_BY_MACHINENAME = "SELECT created, updated, machine_name, mac_address, ip_address, veldelor_version, appliance_type, roles, services, os_version, total_processors, total_cpucores, ram_in_gb, database_context, dmg_state, debug_mode  FROM telvaro.appliances WHERE machine_name=@MachineName";

        public const string SQL_UPSERT = "INSERT INTO telvaro.appliances " +
                                                   "          ( created, updated, machine_name, mac_address, ip_address, veldelor_version, appliance_type, roles, os_version, ram_in_gb, total_processors, total_cpucores, services, database_context, dmg_state, debug_mode)" +
                                                   "     VALUES ( Now()  , Now()  ,@machine_name,@Mac_address,@Ip_address,@veldelor_version,@Appliance_type,@Roles,@os_version,@ram_in_gb,@total_processors,@total_cpucores,@Services::json,@database_context::json, @dmg_state, @debug_mode)" +
                                                   " ON CONFLICT (machine_name)" +
                                                   " DO UPDATE SET updated=Now(), mac_address=@Mac_address, ip_address=@Ip_address," +
                                                   "            veldelor_version=@veldelor_version, appliance_type=@Appliance_type, roles=@Roles," +
                                                   "            os_version=@os_version, ram_in_gb=@ram_in_gb, total_processors=@total_processors," +
                                                   "            total_cpucores=@total_cpucores, services=@Services::json, database_context=@database_context::json, dmg_state=@dmg_state, debug_mode=@debug_mode";

        public const string SQL_UPDATE_UPDATED_TIMESTAMP = "UPDATE telvaro.appliances SET updated=Now() WHERE machine_name=@MachineName";

        public const string SQL_DELETE_BY_MACHINENAME = "DELETE FROM telvaro.appliances WHERE machine_name=@MachineName";
        public const string SQL_DELETE_BY_MAC_AND_IP  = "DELETE FROM telvaro.appliances WHERE mac_address=@MacAddress AND ip_address=@IpAddress";
        /// <summary>
        /// Because Save sets updated to Now() on every call, only appliances that have not been
        /// saved for three hours are removed.
        /// </summary>
        public const string SQL_PURGE_INACTIVE        = " DELETE FROM telvaro.appliances WHERE updated< Now() - interval '3 HOURS'";


        public DateTimeOffset created { get; set; }
        public DateTimeOffset updated { get; set; }
        public string? mac_address { get; set; }
        public string? ip_address { get; set; }
        public string? machine_name { get; set; }
        public string? veldelor_version { get; set; }
        public string? appliance_type { get; set; }
        public string? roles { get; set; }
        public string? services { get; set; }
        public string? os_version { get; set; }
        public int?    total_processors { get; set; }
        public int?    total_cpucores { get; set; }
        public double? ram_in_gb { get; set; }
        public string? database_context { get; set; }
        public string? dmg_state { get; set; }
        public bool debug_mode { get; set; }



        /// <summary>
        /// Equality and the hash code use only mac_address, so rows with different machine names
        /// but the same MAC are equal; Save's full comparison is isIdentical.
        /// </summary>
        public bool Equals(DbRowAppliances? other)
        {
            if (other == null) return false;
            return this.mac_address == other.mac_address;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as DbRowAppliances);
        }

        public override int GetHashCode()
        {
            return this.mac_address?.GetHashCode() ?? 0;
        }


        /// <summary>
        /// Compares every mapped column except created and updated; the JSON and role columns are
        /// compared as plain strings and ram_in_gb as an exact nullable double.
        /// </summary>
        public bool isIdentical(DbRowAppliances other)
        {
            if (this.mac_address              == other.mac_address &&
                this.appliance_type           == other.appliance_type &&
                this.database_context         == other.database_context &&
                this.ip_address               == other.ip_address &&
                this.machine_name             == other.machine_name &&
                this.os_version               == other.os_version &&
                this.ram_in_gb                == other.ram_in_gb &&
                this.roles                    == other.roles &&
                this.services                 == other.services &&
                this.veldelor_version             == other.veldelor_version &&
                this.total_cpucores           == other.total_cpucores &&
                this.total_processors         == other.total_processors &&
                this.dmg_state                == other.dmg_state &&
                this.debug_mode               == other.debug_mode
               ) return true;

            return false;
        }
    }




    private DbRowAppliances New_dbrow(Appliance newData, DbRowAppliances? existing)
    {
        // Carrying over the existing timestamps, or the current UTC time for a new appliance,
        // keeps these two values out of the change check; the enums are stored by their names.
        var row = new DbRowAppliances()
        {
            created = existing?.created ?? DateTimeOffset.UtcNow,
            updated = existing?.updated ?? DateTimeOffset.UtcNow,
            appliance_type = newData.Appliancetype.ToString(),
            database_context = Databasecontext2string(newData.DatabaseContext),
            ip_address = newData.IpAddress,
            mac_address = newData.MacAddress,
            machine_name = newData.MachineName,
            os_version = newData.OsVersion,
            ram_in_gb = newData.TotalRamGb,
            roles = Roles2string(newData.Roles),
            services = Services2string(newData.Services),
            veldelor_version = newData.DorviliaVersion,
            total_cpucores = newData.TotalCores,
            total_processors = newData.TotalProcessors,
            dmg_state = newData.DmgState.ToString(),
            debug_mode = newData.DebugMode
        };

        return row;
    }


    private Appliance Map_dbRow_as_appliance(DbRowAppliances row)
    {
        // Unknown type or state strings fall back to NOT_SET through the mappers, which are given
        // the logger.
        var a = new Appliance()
        {
            CREATED = row.created,
            UPDATED = row.updated,
            Appliancetype = AppliancetypeMapper.MapStringToAppliancetypenum_autoHandleInvalidStrings(row.appliance_type, _logger, ApplianceTypeEnum.NOT_SET),
            DatabaseContext = String2databasecontext(row.database_context),
            IpAddress = row.ip_address,
            MacAddress = row.mac_address,
            MachineName = row.machine_name,
            OsVersion = row.os_version,
            Roles = String2roles(row.roles),
            DorviliaVersion = row.veldelor_version,
            Services = String2services(row.services),
            TotalCores = row.total_cpucores,
            TotalRamGb = row.ram_in_gb,
            TotalProcessors = row.total_processors,
            DmgState = DonmordgudstateMapper.MapStringToDonmordgudstate_autoHandleInvalidStrings(row.dmg_state, _logger, DonmordgudStateEnum.NOT_SET),
            DebugMode = row.debug_mode
        };

        return a;
    }


    private string? Roles2string(List<ApplianceroleEnum>? listOfRoles)
    {
        // Roles X and Y become "X,Y"; a null list stays null, while an empty list becomes an empty
        // string.
        if (listOfRoles != null) return string.Join(",", listOfRoles.Select(r => r.ToString()));
        return null;
    }


    private List<ApplianceroleEnum>? String2roles(string? rolesString)
    {
        // Null or empty text gives null rather than an empty list; parts that fail the
        // case-insensitive TryParse are dropped before Enum.Parse runs.
        if (string.IsNullOrEmpty(rolesString)) return null;

        return rolesString.Split(',')
                          .Where(r => Enum.TryParse<ApplianceroleEnum>(r, true, out _))
                          .Select(r => (ApplianceroleEnum)Enum.Parse(typeof(ApplianceroleEnum), r))
                          .ToList();
    }


    private string? Services2string(List<Service>? listOfServices)
    {
        if (listOfServices != null) return JsonConvert.SerializeObject(listOfServices);
        return null;
    }


    private List<Service>? String2services(string? servicesString)
    {
        // Only null input gives null here; malformed JSON is not caught, unlike in
        // String2databasecontext.
        if (servicesString == null) return null;
        return JsonConvert.DeserializeObject<List<Service>>(servicesString);
    }


    private string? Databasecontext2string(Appliance.BootstrapContextinfoClass? databasecontext)
    {
        if (databasecontext != null) return JsonConvert.SerializeObject(databasecontext);
        return null;
    }


    private Appliance.BootstrapContextinfoClass? String2databasecontext(string? databasecontextString)
    {
        // Null text and JSON that fails to deserialize both yield a fresh default instance, and
        // the failure is logged as a warning with the offending text.
        if (databasecontextString == null) return new  Appliance.BootstrapContextinfoClass();

        try
        {
            return JsonConvert.DeserializeObject<Appliance.BootstrapContextinfoClass>(databasecontextString);
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}', when trying to convert the json '{databasecontextString}' to an instance of {nameof(Appliance.BootstrapContextinfoClass)}.");
            return new Appliance.BootstrapContextinfoClass();
        }
    }




    // Loadinfo managing

    protected const string SQL_INSERT_LOADINFOS = "INSERT INTO telvaro.appliance_load" +
                                                  "             (machine_name, snapshot_time, cpu_usage_percentage, ram_usage_percentage)" +
                                                  "      VALUES (@machine_name,@snapshot_time,@cpu_usage_percentage,@ram_usage_percentage)" +
                                                  "  ON CONFLICT (machine_name,snapshot_time) DO NOTHING";

    /// <summary>
    /// Uses the same three-hour window as the appliance purge, measured on snapshot_time.
    /// </summary>
    protected const string SQL_PURGE_TOO_OLD_LOADINFOS = "DELETE FROM telvaro.appliance_load WHERE snapshot_time< Now() - interval '3 HOURS'";


    // Fetchers opportunities

    protected const string SQL_FULL_FETCH_BY_MACHINENAME = "SELECT created, updated, machine_name, mac_address, ip_address, veldelor_version, appliance_type, roles, services, os_version, total_processors, total_cpucores, dmg_state FROM telvaro.appliances WHERE machine_name=@MachineName;" +
                                                           "SELECT machine_name, snapshot_time, cpu_usage_percentage, ram_usage_percentage FROM telvaro.appliance_load WHERE machine_name=@MachineName;";

    /// <summary>
    /// Newest rows come first, so the LIMIT keeps the latest 10000 snapshots.
    /// </summary>
    protected const string SQL_FULL_FETCH_LAST_10_000_LOADINFOS = "SELECT machine_name, snapshot_time, cpu_usage_percentage, ram_usage_percentage FROM telvaro.appliance_load ORDER BY snapshot_time desc LIMIT 10000";


    /// <summary>
    /// Load rows are purged before appliance rows; each step catches and logs its own exception, so
    /// a failure in the first does not stop the second and nothing is thrown to the caller.
    /// </summary>
    public void Purge()
    {
        Purge_applianceLoadinfos();
        Purge_appliances();
    }


    private void Purge_applianceLoadinfos()
    {
        try
        {
            using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
            {
                conn.Execute(SQL_PURGE_TOO_OLD_LOADINFOS);
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, $"Purge of table telvaro.appliance_load failed with '{ex.Message}'.");
        }
    }


    private void Purge_appliances()
    {
        try
        {
            using (IDbConnection conn = DbConnectionFactory.GetDbConnection())
            {
                conn.Execute(DbRowAppliances.SQL_PURGE_INACTIVE);
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, $"Purge of table telvaro.appliances failed with '{ex.Message}'.");
        }
    }
}
