/*
 * Lists the releases newer than a given or installed version by asking a licensing client for
 * upgrade information. It returns an empty list early when the cloud flag is set, no API key is
 * stored, or no version text parses. The cloud flag is read once per process from an environment
 * variable.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Gatsby;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library;
using DorviLia.DalroTra.Enums;
using DorviLia.DalroTra.Models;

namespace DorviLia.ConfigV2.Services;

public class SoftwareUpgradeService
{
    /// <summary>
    /// Because this is a static field initializer, a change to SUITE_CLOUD only takes effect after
    /// the process restarts.
    /// </summary>
    private static readonly bool _isSuiteCloud = EnvironmentVariable.GetBool("SUITE_CLOUD", false);

    private IDbConnectionFactory _dbConnectionFactory;
    private IConfigV2WebProxyFactory _proxyFactory;
    private ILogger<SoftwareUpgradeService> _logger;

    public SoftwareUpgradeService(
        IDbConnectionFactory dbConnectionFactory,
        IConfigV2WebProxyFactory proxyFactory,
        ILogger<SoftwareUpgradeService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _proxyFactory = proxyFactory;
        _logger = logger;
    }

    public bool IsSupported => !_isSuiteCloud;

    public async Task<List<VersionInfo>> GetNewReleasesAsync(string? currentVersion = null)
    {
        if (_isSuiteCloud)
        {
            return new List<VersionInfo>();
        }

        string apiKey = new ConfigDbApikeyHelper(_dbConnectionFactory).GetApikey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new List<VersionInfo>();
        }

        string installedVersion = ProgramVersion.Version.GetVersion();
        // A parseable currentVersion overrides the installed version, and null or unparsable text
        // falls back to it. If the installed version also fails to parse, the result is empty.
        string versionText = Version.TryParse(currentVersion, out _) ? currentVersion! : installedVersion;
        if (!Version.TryParse(versionText, out var version))
        {
            return new List<VersionInfo>();
        }

        // RequestLicenseV3 is called synchronously, so the whole request runs on a thread-pool
        // thread through Task.Run.
        var releases = await Task.Run(() =>
        {
            var gatsbyClient = GatsbyHelpers.CreateGatsbyClient(_logger, apiKey);
            var headers = new Dictionary<string, string>
            {
                ["linux-distro"] = "container"
            };

            var licenseResponse = gatsbyClient.RequestLicenseV3(
                1,
                "",
                ProductTypeIDs.ConfigV2Container,
                versionText,
                headers,
                false,
                _proxyFactory.CreateWebProxyForUpgradeService());

            // Any status other than OK throws InvalidOperationException. It propagates out of the
            // awaited task to the caller rather than becoming an empty list.
            if (licenseResponse.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new InvalidOperationException("Failed to get software update information.");
            }

            // A null Releases list gives an empty result. Releases whose versions do not parse are
            // dropped, and only strictly newer ones are kept, newest first. For example, from
            // 2.1.0 with releases 2.0.5, 2.1.0, 2.2.0 and 3.0, the result is 3.0 then 2.2.0.
            return (licenseResponse.UpgradeInfo?.Releases ?? new List<VersionInfo>())
                .Where(release => Version.TryParse(release.Version, out var itemVersion) &&
                    itemVersion > version)
                .OrderByDescending(release => Version.Parse(release.Version))
                .ToList();
        });

        return releases;
    }
}
