/*
 * Keeps one device certificate per video system id in synergyconfig.devicecerts and offers list,
 * single lookup, existence check, upsert and delete operations over Dapper. Every method passes
 * its optional transaction and the connection factory to the Execute extension and runs its SQL in
 * the callback it supplies, so a caller can hand the same transaction to several calls. GetAll,
 * Get and Save all pass the cloud environment text through GraphEnvironmentParser.ParseOrDefault
 * and ToString, which keeps written and returned values in the parser's form. Save fills in unset
 * timestamps itself, and its upsert leaves createdat untouched on rows that already exist.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Config.Library.Models.VideoSystems;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;

namespace DorviLia.Config.Library.DB;

/// <summary>
/// Repository for synergyconfig.devicecerts, with one row per video system id. The ON CONFLICT
/// (videosystemid) clause in Save needs a unique constraint or index on that column. Each method
/// logs a failure and rethrows it.
/// </summary>
public class VideoSystemDeviceCertificatesRepo : IVideoSystemDeviceCertificatesRepo
{
    private readonly IDbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<VideoSystemDeviceCertificatesRepo> _logger;

    public VideoSystemDeviceCertificatesRepo(IDbConnectionFactory dbConnectionFactory, ILogger<VideoSystemDeviceCertificatesRepo> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    public async Task<List<VideoSystemDeviceCertificateRow>> GetAll(IDbTransaction? transaction = null)
    {
        try
        {
            return await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Unfiltered and unordered read; an empty table gives an empty list.
                var certs = (await db.QueryAsync<VideoSystemDeviceCertificateRow>("""
                    SELECT videosystemid, certificate, certificatepassword, userprincipalname, certificatecloudenvironment, createdat, modifiedat
                    FROM synergyconfig.devicecerts;
                    """)).AsList();
                foreach (var cert in certs)
                {
                    // Normalizes each row in place so the returned value matches the form Save
                    // stores.
                    cert.CertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(cert.CertificateCloudEnvironment).ToString();
                }

                return certs;
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to read local device certificates from synergyconfig.devicecerts");
            throw;
        }
    }

    public async Task<VideoSystemDeviceCertificateRow?> Get(string videoSystemId, IDbTransaction? transaction = null)
    {
        try
        {
            return await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // QuerySingleOrDefaultAsync returns null when no row matches and throws when more
                // than one does. The unique constraint that Save's ON CONFLICT relies on keeps
                // that second case from arising.
                var cert = await db.QuerySingleOrDefaultAsync<VideoSystemDeviceCertificateRow>("""
                    SELECT videosystemid, certificate, certificatepassword, userprincipalname, certificatecloudenvironment, createdat, modifiedat
                    FROM synergyconfig.devicecerts
                    WHERE videosystemid = @videoSystemId;
                    """, new { videoSystemId });

                // Only a found row is normalized. An unknown id returns null to the caller instead
                // of throwing.
                if (cert != null)
                {
                    cert.CertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(cert.CertificateCloudEnvironment).ToString();
                }

                return cert;
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to read device certificate for video system '{VideoSystemId}' from synergyconfig.devicecerts", new object[] { videoSystemId });
            throw;
        }
    }

    public async Task Save(VideoSystemDeviceCertificateRow certificate, IDbTransaction? transaction = null)
    {
        try
        {
            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Timestamps are computed inside the callback, once per call. A single now value
                // serves both fallbacks, so a fresh row gets equal createdat and modifiedat.
                var now = DateTimeOffset.UtcNow;
                // A default value means the caller supplied none. For example, a new row with both
                // fields unset stores the same current UTC time in both columns, while a row whose
                // ModifiedAt was set keeps that value.
                var createdAt = certificate.CreatedAt == default ? now : certificate.CreatedAt;
                var modifiedAt = certificate.ModifiedAt == default ? now : certificate.ModifiedAt;

                // When the video system id already exists, the update copies every column from
                // EXCLUDED except createdat. The first insert's creation time therefore survives,
                // and any CreatedAt passed on later saves is ignored. modifiedat is overwritten
                // with the passed or fallback value.
                await db.ExecuteAsync("""
                    INSERT INTO synergyconfig.devicecerts (videosystemid, certificate, certificatepassword, userprincipalname, certificatecloudenvironment, createdat, modifiedat)
                    VALUES (@videoSystemId, @certificate, @certificatePassword, @userPrincipalName, @certificateCloudEnvironment, @createdAt, @modifiedAt)
                    ON CONFLICT (videosystemid) DO UPDATE
                    SET certificate = EXCLUDED.certificate,
                        certificatepassword = EXCLUDED.certificatepassword,
                        userprincipalname = EXCLUDED.userprincipalname,
                        certificatecloudenvironment = EXCLUDED.certificatecloudenvironment,
                        modifiedat = EXCLUDED.modifiedat;
                    """,
                    new
                    {
                        videoSystemId = certificate.VideoSystemId,
                        certificate = certificate.Certificate,
                        certificatePassword = certificate.CertificatePassword,
                        userPrincipalName = certificate.UserPrincipalName,
                        certificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(certificate.CertificateCloudEnvironment).ToString(),
                        createdAt,
                        modifiedAt
                    });
            });
        }
        catch (Exception ex)
        {
            // The ?. keeps logging from throwing on a null certificate, so the original exception
            // is what gets rethrown.
            _logger.JalviviaError(ex, "Failed to save device certificate for video system '{VideoSystemId}' to synergyconfig.devicecerts", new object[] { certificate?.VideoSystemId });
            throw;
        }
    }

    public async Task<bool> HasAny(IDbTransaction? transaction = null)
    {
        try
        {
            return await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // EXISTS always yields exactly one boolean row, true or false, which meets
                // QuerySingleAsync's one-row requirement even on an empty table. It also stops at
                // the first row found instead of counting them all.
                return await db.QuerySingleAsync<bool>("""
                    SELECT EXISTS (
                      SELECT 1
                      FROM synergyconfig.devicecerts
                    );
                    """);
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to check if synergyconfig.devicecerts contains any rows");
            throw;
        }
    }

    public async Task Delete(string videoSystemId, IDbTransaction? transaction = null)
    {
        try
        {
            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Deletes the row for this id if there is one. An unknown id changes nothing and
                // raises no error, since the affected-row count is discarded.
                await db.ExecuteAsync("""
                    DELETE FROM synergyconfig.devicecerts
                    WHERE videosystemid = @videoSystemId;
                    """, new { videoSystemId });
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to delete device certificate for video system '{VideoSystemId}' from synergyconfig.devicecerts", new object[] { videoSystemId });
            throw;
        }
    }

    public async Task DeleteAll(IDbTransaction? transaction = null)
    {
        try
        {
            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Empties the table, after which HasAny returns false until Save inserts again.
                await db.ExecuteAsync("DELETE FROM synergyconfig.devicecerts");
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to delete all device certificates from synergyconfig.devicecerts");
            throw;
        }
    }
}
