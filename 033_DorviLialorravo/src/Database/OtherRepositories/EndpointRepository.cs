/*
 * Stores and looks up the last known IP address of a video system in telvaro.videosystemip, keyed
 * by its id. When change tracking is on, GetVideoSystemIpAddress prefers a stored address over the
 * one on the endpoint.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Models;

namespace DorviLia.lorravo.Database.OtherRepositories;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class EndpointRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public EndpointRepository(IConfig<Config> config, IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public async Task<bool> SaveIpAddress(string videoSystemId, string? ipv4Address, string? ipv6Address)
    {
        if (string.IsNullOrEmpty(videoSystemId))
        {
            return false;
        }

        string address;

        // IPv4 wins when both are given; an IPv6 address is bracketed, so fe80::1 is stored as
        // [fe80::1].
        if (!string.IsNullOrEmpty(ipv4Address))
        {
            address = ipv4Address;
        }
        else if (!string.IsNullOrEmpty(ipv6Address))
        {
            address = $"[{ipv6Address}]";
        }
        else
        {
            return false;
        }

        using var db = _dbConnectionFactory.GetDbConnection();

        var sql = @"
                    INSERT INTO telvaro.videosystemip (videosystemid, ipaddress, updated)
                    VALUES (@videosystemid, @ipaddress, now())
                    ON CONFLICT (videosystemid)
                    DO UPDATE
                    SET ipaddress = excluded.ipaddress, updated = excluded.updated WHERE telvaro.videosystemip.ipaddress <> excluded.ipaddress";
        // The conditional upsert only updates when the address differs, so an unchanged address
        // affects zero rows and the method returns false; a new row or a changed address returns
        // true.
        var rowsAffected = await db.ExecuteAsync(sql, new
        {
            videosystemid = videoSystemId,
            ipaddress = address
        });
        return rowsAffected > 0;
    }

    public string? GetVideoSystemIpAddress(CoreEndpointResponse endpoint)
    {
        // Without a unique id, or with tracking off, the address on the endpoint is used as is; it
        // is also the fallback when no row or an empty address is stored.
        if(string.IsNullOrEmpty(endpoint.UniqueId) || !endpoint.TrackIpAddressChanges)
        {
            return endpoint.IpAddress;
        }

        using var db = _dbConnectionFactory.GetDbConnection();

        var sql = @"
                    SELECT ipaddress FROM telvaro.videosystemip
                    WHERE videosystemid = @videosystemid;";
        var ipAddress = db.QuerySingleOrDefault<string>(sql, new
        {
            videosystemid  = endpoint.UniqueId,
        });

        if(!string.IsNullOrEmpty(ipAddress))
            return ipAddress;

        return endpoint.IpAddress;
    }
}
