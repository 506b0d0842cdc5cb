/*
 * Reads, inserts and deletes lobby certificate rows in synergyconfig.lobbycerts through Dapper.
 * Each method hands its optional transaction and the connection factory to the Execute extension
 * and runs its SQL inside the callback it supplies. The cloud environment text passes through
 * GraphEnvironmentParser.ParseOrDefault and ToString both when rows are read and when they are
 * written, so stored and returned values take the parser's form. The methods share no state beyond
 * the injected logger and factory, so they can be called in any order.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;

namespace DorviLia.Config.Library.DB;

/// <summary>
/// Repository for rows in synergyconfig.lobbycerts, addressed by user principal name. Every method logs
/// a failure and then rethrows it, so callers still receive the original exception.
/// </summary>
public class LobbyCertificateRepo : ILobbyCertificateRepo
{
    private readonly ILogger<LobbyCertificateRepo> _logger;
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public LobbyCertificateRepo(ILogger<LobbyCertificateRepo> logger, IDbConnectionFactory dbConnectionFactory)
    {
        _logger = logger;
        _dbConnectionFactory = dbConnectionFactory;
    }

    public async Task<List<LobbyCertificateRow>> GetAll(IDbTransaction? transaction = null)
    {
        try
        {
            return await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Reads every row with no filter and no ordering, so the list comes back in
                // whatever order the database returns, and an empty table gives an empty list.
                var certs = (await db.QueryAsync<LobbyCertificateRow>("""
                    SELECT certificate, certificatepassword, userprincipalname, certificatecloudenvironment, createdat, modifiedat
                    FROM synergyconfig.lobbycerts;
                    """)).AsList();
                foreach (var cert in certs)
                {
                    // Rewrites each row's environment in place with the parsed value's text, so
                    // callers get the same form that Save writes rather than the raw column value.
                    cert.CertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(cert.CertificateCloudEnvironment).ToString();
                }
                return certs;
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to read local lobby certificates from synergyconfig.lobbycerts");
            throw;
        }
    }

    public async Task Save(LobbyCertificateRow certificate, IDbTransaction? transaction = null)
    {
        try
        {
            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // This is a plain INSERT with no conflict clause. createdat and modifiedat both
                // come from the database's now(), so any timestamps on the passed row are ignored.
                // Whether a second row for the same user principal name is rejected depends on the
                // table's constraints.
                await db.ExecuteAsync("""
                    INSERT INTO synergyconfig.lobbycerts (certificate, certificatepassword, userprincipalname, certificatecloudenvironment, createdat, modifiedat)
                    VALUES (@certificate, @certificatePassword, @userPrincipalName, @certificateCloudEnvironment, now(), now())
                    """,
                    new
                    {
                        certificate = certificate.Certificate,
                        certificatePassword = certificate.CertificatePassword,
                        userPrincipalName = certificate.UserPrincipalName,
                        certificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(certificate.CertificateCloudEnvironment).ToString()
                    });
            });
        }
        catch (Exception ex)
        {
            // The ?. stops the log call itself from throwing when certificate is null, so the
            // original exception is still the one rethrown.
            _logger.JalviviaError(ex, "Failed to save device certificate for lobby user '{UserPrincipalName}' to synergyconfig.lobbycerts", new object[] { certificate?.UserPrincipalName });
            throw;
        }
    }

    public async Task Delete(string userPrincipalName, IDbTransaction? transaction = null)
    {
        try
        {
            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Removes every row whose user principal name matches. A name with no rows deletes
                // nothing and raises no error, because the affected-row count from ExecuteAsync is
                // discarded.
                await db.ExecuteAsync("""
                    DELETE FROM synergyconfig.lobbycerts
                    WHERE userprincipalname = @userPrincipalName;
                    """, new { userPrincipalName });
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, $"Failed to delete lobby certificate for user '{userPrincipalName}' from synergyconfig.lobbycerts");
            throw;
        }
    }

    public async Task DeleteAll(IDbTransaction? transaction = null)
    {
        try
        {
            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Unconditional delete that empties the table. Later Save calls insert into it as
                // usual.
                await db.ExecuteAsync("DELETE FROM synergyconfig.lobbycerts");
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to delete all lobby certificates from synergyconfig.lobbycerts");
            throw;
        }
    }
}
