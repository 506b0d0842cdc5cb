/*
 * Keeps license strings in telvaro.licenses keyed by machine id. Reads return the newest row by
 * creation time, and a new row is saved only when it differs from the current one, after which the
 * table is trimmed.
 */
using Dapper;

namespace DorviLia.Appliance.Core.Library.Database;

public class LicenseRepository
{
    private readonly IDbConnectionFactory dbConnectionFactory;

    private const int maxLicensesToKeep = 10;

    public LicenseRepository(IDbConnectionFactory dbConnectionFactory)
    {
        this.dbConnectionFactory = dbConnectionFactory;
    }

    public (string license, string machineid) GetNewestLicense()
    {
        using var conn = this.dbConnectionFactory.GetDbConnection();
        // With no rows, QueryFirstOrDefault yields the default tuple, so both elements are null.
        return conn.QueryFirstOrDefault<(string license, string machineid)>("SELECT license, machineid FROM telvaro.licenses ORDER BY created DESC LIMIT 1");
    }

    // Uncompressed license string uppon success, null on failure
    public string GetCurrentLicense(string machineid)
    {
        using var conn = this.dbConnectionFactory.GetDbConnection();
        return conn.QueryFirstOrDefault<string>("SELECT license FROM telvaro.licenses WHERE machineid = @machineid ORDER BY created DESC LIMIT 1", new { machineid });
    }

    public async Task<string> GetCurrentLicenseAsync(string machineid)
    {
        using var db = dbConnectionFactory.GetDbConnection();
        return await db.QueryFirstOrDefaultAsync<string>("SELECT license FROM telvaro.licenses WHERE machineid = @machineid ORDER BY created DESC LIMIT 1", new { machineid });
    }

    public void SaveLicense(string license, string machineid)
    {
        if (string.IsNullOrEmpty(license))
        {
            return;
        }

        // Skips the insert when the newest license already stored for this machine equals the new
        // one, so repeated saves add no rows; this lookup opens its own connection before the one
        // below.
        if (this.GetCurrentLicense(machineid) == license)
        {
            return;
        }

        using var conn = this.dbConnectionFactory.GetDbConnection();
        // After this insert the table is trimmed across all machine ids to the 10 newest rows by
        // created, with rows picked by PostgreSQL ctid, so another machine's older license can be
        // dropped.
        conn.Execute("INSERT INTO telvaro.licenses (license, machineid, created) VALUES (@license, @machineid, now())", new { license, machineid });

        // Delete past licenses after insert
        conn.Execute($"DELETE FROM telvaro.licenses WHERE ctid NOT IN (SELECT ctid FROM telvaro.licenses ORDER BY created DESC LIMIT {maxLicensesToKeep})");
    }
}
