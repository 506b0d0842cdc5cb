/*
 * Stores lobby certificates in synergyconnect.lobbycerts with Dapper. The conflict clause on
 * tenantId keeps at most one row per tenant. Each method opens and disposes its own connection
 * from the factory. Inserting for a tenant that already has a certificate replaces its certificate
 * data and returns the existing id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.FC.Library.Database;

public class LobbyCertsRepository : ILobbyCertsRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public LobbyCertsRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public async Task<string> Insert(string tenantId, string certBase64, string certPassword, string certificateCloudEnvironment)
    {
        // RETURNING id yields the id of either the new row or the existing tenant row that was
        // updated, so QuerySingleAsync always gets one row.
        string sql = @"INSERT INTO synergyconnect.lobbycerts (tenantId, certificate, certificatePassword, certificateCloudEnvironment)
VALUES (@tenantId, @certBase64, @certPassword, @certificateCloudEnvironment)
ON CONFLICT (tenantId) DO UPDATE
SET certificate = EXCLUDED.certificate,
    certificatePassword = EXCLUDED.certificatePassword,
    certificateCloudEnvironment = EXCLUDED.certificateCloudEnvironment,
    modifiedAt = now()
RETURNING id;";

        using var db = _dbConnectionFactory.GetDbConnection();
        return await db.QuerySingleAsync<string>(sql, new
        {
            tenantId,
            certBase64,
            certPassword,
            certificateCloudEnvironment
        });
    }

    public async Task Update(string lobbyCertificateId, string tenantId, string certBase64, string certPassword, string certificateCloudEnvironment)
    {
        // Sets tenantId as well, so the row can be moved to another tenant by id. modifiedAt is
        // taken from the database clock.
        string sql = @"UPDATE synergyconnect.lobbycerts
SET tenantId = @tenantId,
    certificate = @certBase64,
    certificatePassword = @certPassword,
    certificateCloudEnvironment = @certificateCloudEnvironment,
    modifiedAt = now()
WHERE id = @lobbyCertificateId;";

        using var db = _dbConnectionFactory.GetDbConnection();
        // An unknown id updates nothing, and no error is raised.
        await db.ExecuteAsync(sql, new
        {
            lobbyCertificateId,
            tenantId,
            certBase64,
            certPassword,
            certificateCloudEnvironment
        });
    }

    public async Task<LobbyCert?> GetByCertificateId(string lobbyCertificateId)
    {
        string sql = @"SELECT * FROM synergyconnect.lobbycerts WHERE id = @lobbyCertificateId";

        using var db = _dbConnectionFactory.GetDbConnection();
        // Returns null when no row has this id.
        return await db.QuerySingleOrDefaultAsync<LobbyCert>(sql, new { lobbyCertificateId });
    }

    public async Task<List<LobbyCert>> GetAllByTenantId(string tenantId)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        var results = await db.QueryAsync<LobbyCert>(
            "SELECT * FROM synergyconnect.lobbycerts WHERE tenantId = @tenantId",
            new { tenantId });

        // AsList returns the buffered result directly when it is already a List and copies it
        // otherwise. Given the conflict clause, it holds zero or one row.
        return results.AsList();
    }

    public async Task Delete(string lobbyCertificateId)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        // An unknown id deletes nothing and raises no error.
        await db.ExecuteAsync(
            "DELETE FROM synergyconnect.lobbycerts WHERE id = @lobbyCertificateId",
            new { lobbyCertificateId });
    }
}

/// <summary>
/// Row shape filled by Dapper from SELECT *, with columns matched to properties by name regardless
/// of case.
/// </summary>
public class LobbyCert
{
    public string Id { get; set; }
    public string TenantId { get; set; }
    public string Certificate { get; set; }
    public string? CertificatePassword { get; set; }
    public string CertificateCloudEnvironment { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}
