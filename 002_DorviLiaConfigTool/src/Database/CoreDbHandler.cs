/*
 * Runs read and delete queries against the telvaro schema with Dapper. Each method opens its own
 * connection from the injected factory and disposes it on return, so the handler holds no open
 * connection between calls.
 */
using Dapper;
using DorviLia.Config.Library.Models;
using DorviLia.Appliance.Core.Library;
using DorviLia.ConfigTool.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigTool.Database;

public class CoreDbHandler : ICoreDbHandler
{
    private readonly IDbConnectionFactory dbConnectionFactory;

    public CoreDbHandler(IDbConnectionFactory dbConnectionFactory)
    {
        this.dbConnectionFactory = dbConnectionFactory;
    }

    public List<TelvaRoService> GetServices()
    {
        using var connection = dbConnectionFactory.GetDbConnection();
        // Returns only services seen in the last 30 minutes, ordered by name. lastseen is returned
        // both raw and converted to UTC as LastSeenUtc.
        var services = connection.Query<TelvaRoService>("SELECT serviceid, name, type, role, server, version, lastseen, lastseen at time zone 'utc' AS LastSeenUtc, machineid, licenseinfo, configversion FROM telvaro.services where lastseen > now() - interval '30 minutes' order by name");
        return services.ToList();
    }

    public List<VideoSystemIp> GetVideoSystemIps()
    {
        using var connection = dbConnectionFactory.GetDbConnection();
        // The updated column is converted to UTC and keeps the alias updated, so it maps onto the
        // same property.
        var services = connection.Query<VideoSystemIp>("SELECT videosystemid, ipaddress, updated at time zone 'utc' AS updated FROM telvaro.videosystemip");
        return services.ToList();
    }

    public void ClearVideoSystemIp(string videosystemid)
    {
        using var connection = dbConnectionFactory.GetDbConnection();

        string command = "DELETE FROM telvaro.videosystemip where videosystemid = @videosystemid";
        // The id is passed as a parameter. Every row for that id is deleted, and an unknown id
        // deletes nothing.
        connection.Execute(command, new { videosystemid = videosystemid });
    }
}
