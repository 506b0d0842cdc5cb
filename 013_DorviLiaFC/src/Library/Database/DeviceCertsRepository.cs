/*
 * Stores device certificates in synergyconnect.devicecerts with Dapper, one row per device URI and
 * tenant. Each method opens its own connection from the factory and disposes it when the method
 * ends. Device URIs are lowercased on insert, update and lookup, so stored and queried values
 * match whatever casing callers use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.FC.Library.Database;

public class DeviceCertsRepository : IDeviceCertsRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public DeviceCertsRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public async Task<string> Insert(string deviceUri, string tenantId, string certBase64, string certPassword, string certificateCloudEnvironment)
    {
        // ON CONFLICT turns a second insert for the same device URI and tenant into an update of
        // certificate, password, environment and modifiedAt, keeping the row's id. RETURNING id
        // yields that id either way. For example, inserting "SIP:Room1@x" and then "sip:room1@x"
        // for one tenant leaves one row.
        const string sql = @"INSERT INTO synergyconnect.devicecerts (deviceUri, tenantId, certificate, certificatePassword, certificateCloudEnvironment)
VALUES (@deviceUri, @tenantId, @certBase64, @certPassword, @certificateCloudEnvironment)
ON CONFLICT (deviceUri, tenantId)
DO UPDATE
SET
  certificate = excluded.certificate,
  certificatePassword = excluded.certificatePassword,
  certificateCloudEnvironment = excluded.certificateCloudEnvironment,
  modifiedAt = now()
RETURNING id;";
        using var db = _dbConnectionFactory.GetDbConnection();
        // QuerySingleAsync fits because the statement returns exactly one row, whether inserted or
        // updated.
        return await db.QuerySingleAsync<string>(sql, new
        {
            deviceUri = deviceUri.ToLower(),
            tenantId,
            certBase64,
            certPassword,
            certificateCloudEnvironment
        });
    }

    public async Task Update(string certId, string deviceUri, string certBase64, string certPassword, string certificateCloudEnvironment)
    {
        // Changes the row by id and can point it at another device URI, while tenantId is left as
        // it is. modifiedAt comes from the database clock.
        const string sql = @"UPDATE synergyconnect.devicecerts
 SET
   deviceUri = @deviceUri,
   certificate = @certBase64,
   certificatePassword = @certPassword,
   certificateCloudEnvironment = @certificateCloudEnvironment,
   modifiedAt = now()
 WHERE id = @certId;";
        using var db = _dbConnectionFactory.GetDbConnection();
        // An unknown certId updates no row, and the affected count is not checked, so no error is
        // raised.
        await db.ExecuteAsync(sql, new
        {
            certId,
            deviceUri = deviceUri.ToLower(),
            certBase64,
            certPassword,
            certificateCloudEnvironment
        });
    }

    public async Task<DeviceCert?> GetByCertificateId(string certId)
    {
        const string sql = @"SELECT * FROM synergyconnect.devicecerts WHERE id = @certId";

        using var db = _dbConnectionFactory.GetDbConnection();
        // Returns null when no row has this id.
        return await db.QuerySingleOrDefaultAsync<DeviceCert>(sql, new { certId });
    }

    public async Task<List<DeviceCert>> GetAllByTenantId(string tenantId)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        // tenantId is compared as given, without lowercasing.
        var results = await db.QueryAsync<DeviceCert>(
            "SELECT * FROM synergyconnect.devicecerts WHERE tenantId = @tenantId",
            new { tenantId });

        return results.ToList();
    }

    public async Task<DeviceCert?> GetByDeviceUri(string deviceUri, string tenantId)
    {
        const string sql = @"SELECT * FROM synergyconnect.devicecerts WHERE deviceUri = @deviceUri AND tenantId = @tenantId";

        using var db = _dbConnectionFactory.GetDbConnection();
        // Lowercasing here matches the form written by Insert and Update.
        return await db.QuerySingleOrDefaultAsync<DeviceCert>(sql, new { deviceUri = deviceUri.ToLower(), tenantId });
    }

    public async Task Delete(string certId)
    {
        const string sql = @"DELETE FROM synergyconnect.devicecerts WHERE id = @certId";
        using var db = _dbConnectionFactory.GetDbConnection();
        // Deleting an unknown id affects nothing and raises no error.
        await db.ExecuteAsync(sql, new { certId });
    }
}

/// <summary>
/// Row shape that Dapper fills from SELECT *, matching columns to properties by name without regard
/// to case, e.g. deviceuri to DeviceUri.
/// </summary>
public class DeviceCert
{
    public string Id { get; set; }
    public string DeviceUri { get; set; }
    public string TenantId { get; set; }
    public string Certificate { get; set; }

    public string? CertificatePassword { get; set; }

    public string CertificateCloudEnvironment { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}
