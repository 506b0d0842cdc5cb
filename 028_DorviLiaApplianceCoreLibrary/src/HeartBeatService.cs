/*
 * Periodically records this service's liveness in the telvaro.services table. StartAsync starts a
 * timer that calls Beat first after 15 seconds and then every 30 seconds, until StopAsync disposes
 * it. Each beat upserts one row keyed by ServiceId. The row combines fixed values from
 * HeartBeatConfig, the host name, and the live values in the shared HeartBeatDataCache: config
 * version, license info and OS name.
 */
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library;

/// <summary>
/// Other code fills in these values, and each heartbeat reads them at the moment it runs; a null
/// ConfigVersion is written as is, and a null LicenseInfo skips the license update.
/// </summary>
public class HeartBeatDataCache
{
    public LicenseInfo? LicenseInfo { get; set; }
    public int? ConfigVersion { get; set; } = null;
    /// <summary>
    /// Gives "Windows", "Linux" or, on any other platform, an empty string.
    /// </summary>
    public string OperatingSystem
    {
        get
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return "Windows";
            }
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                return "Linux";
            }
            return string.Empty;
        }
    }
}

/// <summary>
/// To configure the heartbeat service. Binds to config-section "heartbeat".
/// </summary>
public class HeartBeatConfig
{
    /// <summary>
    /// ServiceId is the conflict key of the upsert: the first beat inserts the row and later beats
    /// update it, leaving name, type, role and server as first inserted.
    /// </summary>
    public string ServiceId { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string Role { get; set; }
    public string Version { get; set; }
    public string MachineId { get; set; }
}

public class HeartBeatService : IHostedService
{
    private readonly IDbConnectionFactory dbConnectionFactory;
    private readonly HeartBeatDataCache heartBeatDataCache;
    private readonly HeartBeatConfig heartBeatConfig;
    private System.Threading.Timer? timer;
    /// <summary>
    /// Set while a beat runs, so a timer tick that fires during a slow database call returns at
    /// once instead of overlapping it.
    /// </summary>
    private volatile bool running;

    public HeartBeatService(IDbConnectionFactory dbConnectionFactory, IOptions<HeartBeatConfig> heartBeatConfig, HeartBeatDataCache heartBeatDataCache)
    {
        this.dbConnectionFactory = dbConnectionFactory;
        this.heartBeatDataCache = heartBeatDataCache;
        this.heartBeatConfig = heartBeatConfig.Value;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Due time 15 s, period 30 s; the callback runs on a thread-pool thread.
        timer = new System.Threading.Timer(Beat, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        timer?.Dispose();
        return Task.CompletedTask;
    }

    private void Beat(object? state)
    {
        if (running)
        {
            return;
        }

        running = true;
        try
        {
            string sql = """
                    INSERT INTO telvaro.services (serviceid, name, type, role, server, version, lastseen, machineid, configversion, operatingsystem)
                    VALUES (@serviceid, @name, @type, @role, @server, @version, now(), @machineid, @configversion, @operatingsystem)
                    ON CONFLICT (serviceid) DO UPDATE 
                    SET version = excluded.version, lastseen = excluded.lastseen, machineid = excluded.machineid, 
                    licenseinfo = excluded.licenseinfo, configversion = excluded.configversion, operatingsystem = excluded.operatingsystem
                    """;

            using var dbconn = dbConnectionFactory.GetDbConnection();
            dbconn.Execute(sql, new
            {
                serviceid = heartBeatConfig.ServiceId,
                name = heartBeatConfig.Name,
                type = heartBeatConfig.Type,
                role = heartBeatConfig.Role,
                server = NetworkHelper.GetHostname(),
                version = heartBeatConfig.Version,
                machineid = heartBeatConfig.MachineId,
                configversion = heartBeatDataCache.ConfigVersion,
                operatingsystem = heartBeatDataCache.OperatingSystem,
            });

            // License info is serialized to JSON with Newtonsoft.Json and written by a second
            // statement cast to jsonb, once the upsert has made sure the row exists.
            if (heartBeatDataCache.LicenseInfo != null)
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(heartBeatDataCache.LicenseInfo);
                sql = $"UPDATE telvaro.services SET licenseinfo = @licenseinfo::jsonb WHERE serviceid = @serviceid";
                dbconn.Execute(sql, new { serviceid = heartBeatConfig.ServiceId, licenseinfo = json });
            }
        }
        catch
        {
            //nothing to do
        }
        finally
        {
            // Cleared in finally, so after any failure, which the empty catch swallows, the next
            // tick beats again.
            running = false;
        }
    }
}
