/*
 * Keeps the license-server client configured from the appliance configuration and checks the
 * license it downloads. ExecuteLicenseCheckWithResult first pushes proxy, offline license, API key
 * with room domains and room usage counts into the client. It then downloads a license and
 * classifies it as missing, expired or valid. Each result is compared with the license from the
 * previous call, kept in _lastDownloadedLicense, and LicenseChangedData decides whether it
 * changed. Only on a change is the license reader refreshed and LicenseHasChanged raised; on a
 * first download the reader is refreshed without an event.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Deployer.Configbot;
using DorviLia.Appliance.Core.Library.GrafanaLogic;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Models;

namespace DorviLia.Appliance.Core.Library;

public class LicenseDownloader
{
    /// <summary>
    /// Read once per instance and handed to the SQLite runner for the Grafana update.
    /// </summary>
    private readonly DorviLiaOsTypes _osType = Helper.GetOsType();
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<LicenseDownloader> _logger;

    private readonly IGatsbyWrapper _licenseserverClient;
    private readonly IConfigReader _configreader;
    private readonly ILicenseReader _licensereader;
    /// <summary>
    /// Overwritten at the end of every check with that call's download, which is null when the
    /// download threw.
    /// </summary>
    private DorviLiaLicense? _lastDownloadedLicense = null;

    /// <summary>
    /// Raised only when a previous download exists and LicenseChangedData reports something other
    /// than NO_CHANGE.
    /// </summary>
    public event EventHandler<LicenseChangedData>? LicenseHasChanged;

    /// <summary>
    /// IsSuccessful is true only for a license with a non-blank key that has not expired; IsExpired
    /// is true only for an expired one.
    /// </summary>
    public sealed class LicenseCheckResult
    {
        public required string Message { get; init; }
        public bool IsExpired { get; init; }
        public bool IsSuccessful { get; init; }
    }

    public LicenseDownloader(ILoggerFactory loggerFactory, IGatsbyWrapper gatsbyWrapper, ILicenseReader licenseReader, IConfigReader configReader)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<LicenseDownloader>();
        _configreader = configReader;
        _licensereader = licenseReader;
        _licenseserverClient = gatsbyWrapper;
    }

    private void SetProxy(ChangedConfigurationSet configurationSet)
    {
        System.Net.WebProxy? wpr = null;
        if (configurationSet.GetSingleConfiguration<bool>(ConfigIds.UseProxyLicenseAndUpgrades))
        {
            string? address = configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerAddress);
            string? port = configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerPort);
            string? username = configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerUsername);
            string? password = configurationSet.GetSingleConfiguration<string>(ConfigIds.ProxyServerPassword);

            if (!string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(port))
            {
                wpr = new System.Net.WebProxy(new Uri(address + ":" + port));
                if (!string.IsNullOrEmpty(username))
                {
                    wpr.Credentials = new System.Net.NetworkCredential(username, password.tryDecrypt());
                }
            }
        }
        _licenseserverClient.SetProxy(wpr);
    }

    private void SetOfflineLicense(ChangedConfigurationSet configurationSet)
    {
        // An absent setting sends an empty string, so removing the offline license also clears it
        // in the client.
        var offlinelicense = configurationSet.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteOfflineLicense);
        if (offlinelicense != null)
        {
            _licenseserverClient.SetOfflineLicense(offlinelicense.Name);
        }
        else
        {
            _licenseserverClient.SetOfflineLicense("");
        }
    }

    /// <summary>
    /// Sends room counts only when the rooms setting is present, e.g. 5 rooms with 3 enabled give
    /// configuredrooms "5" and enabledrooms "3"; otherwise nothing is sent.
    /// </summary>
    private void UpdateRoomUsage(ChangedConfigurationSet? configurationSet)
    {
        var rooms = configurationSet?.GetSingleConfiguration<List<DorviLia.Appliance.Core.Library.Config.Models.RoomsViewModel>?>(ConfigIds.Rooms);
        if (rooms != null)
        {
            _licenseserverClient.SetLicenseUsage("configuredrooms", rooms.Count.ToString());
            _licenseserverClient.SetLicenseUsage("enabledrooms", rooms.Count(x => x.Enabled).ToString());
        }
    }

    /// <summary>
    /// Returns the license model whenever it is configured, even if the API key is unchanged, so
    /// the caller can read SuiteCcw; the client is updated only when its APIKey differs from the
    /// configured one.
    /// </summary>
    private DorviLia.Appliance.Core.Library.Config.Models.LicenseViewModel? SetApikeyanddomainFromConfiguration(ChangedConfigurationSet? configurationSet)
    {
        DorviLia.Appliance.Core.Library.Config.Models.LicenseViewModel? getlicensemodel = null;
        if (configurationSet != null)
        {
            getlicensemodel = configurationSet.GetSingleConfiguration<DorviLia.Appliance.Core.Library.Config.Models.LicenseViewModel?>(ConfigIds.JoinLicense);
            if (getlicensemodel != null)
            {
                if (_licenseserverClient.APIKey != getlicensemodel.ApiKey)
                {
                    //Update only if apikey has changed
                    var rooms = configurationSet.GetSingleConfiguration<List<DorviLia.Appliance.Core.Library.Config.Models.RoomsViewModel>?>(ConfigIds.Rooms);
                    if (rooms != null)
                    {
                        var distinctdomains = rooms.Select(x => x.Address.Split("@").LastOrDefault()).Distinct().OrderBy(x => x);
                        _licenseserverClient.SetAPIKeyAndDomains(getlicensemodel.ApiKey, string.Join(',', distinctdomains));
                    }
                    else
                    {
                        _licenseserverClient.SetAPIKeyAndDomains(getlicensemodel.ApiKey, null);
                    }
                }
            }
        }

        return getlicensemodel;
    }

    /// <summary>
    /// Sets the light theme on every preferences row of Grafana's SQLite database at a fixed Linux
    /// path; it runs only when SuiteCcw is true.
    /// </summary>
    private void SetLightthemeciscoInGrafana()
    {
        string connectionString = "/var/lib/grafana/grafana.db";
        string sqlCommand = "UPDATE preferences SET theme='light';";
        RunSQLite3Query.RunFactory(_loggerFactory.CreateLogger<RunSQLite3Query>(), _osType, connectionString, sqlCommand);
    }

    /// <summary>
    /// Loads the license configuration once at startup.
    /// </summary>
    private void LoadCurrentConfiguration()
    {
        // Runs at the start of every license check; a failure here is logged, and the download
        // still goes ahead with the client settings from before.
        try
        {
            ChangedConfigurationSet? initialConfiguration = _configreader.GetConfigDirect();
            if (initialConfiguration != null)
            {
                SetProxy(initialConfiguration);
                SetOfflineLicense(initialConfiguration);
                var getlicensemodel = SetApikeyanddomainFromConfiguration(initialConfiguration);
                UpdateRoomUsage(initialConfiguration);
                if (getlicensemodel?.SuiteCcw == true)
                {
                    SetLightthemeciscoInGrafana();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, $"Failed to load license configuration at startup. {ex.Message}");
        }
    }

    /// <summary>
    /// Same check, with the result discarded.
    /// </summary>
    public void ExecuteLicenseCheck()
    {
        ExecuteLicenseCheckWithResult();
    }

    public LicenseCheckResult ExecuteLicenseCheckWithResult()
    {
        LoadCurrentConfiguration();

        DorviLiaLicense? downloadedLicense = null;
        try
        {
            downloadedLicense = _licenseserverClient.GetDorviLiaLicense();

            // A null license or one with a blank key is unsuccessful and not expired. It is still
            // stored as the last download, so a later license with a key is reported as ApikeySet.
            if (downloadedLicense == null || string.IsNullOrWhiteSpace(downloadedLicense.Key))
            {
                string message = "No valid license was downloaded. Please verify the API key and try again.";
                _logger.JalviviaWarning(message);
                return new LicenseCheckResult { Message = message, IsExpired = false, IsSuccessful = false };
            }
            else
            {
                // Expiry is compared with the current UTC time; an expired license still counts as
                // downloaded and may raise the change event.
                bool isExpired = downloadedLicense.ExpireAt < DateTime.UtcNow;
                string message = isExpired
                    ? "The license has expired and is no longer valid. The system is not in a working state."
                    : $"License OK, Contract Expire at {downloadedLicense.ContractExpireAt}";

                if (_lastDownloadedLicense != null)
                {
                    var changedinfo = new LicenseChangedData(_lastDownloadedLicense, downloadedLicense);
                    if (changedinfo.TypeOfChange != LicenseChangedData.LicenseChangedType.NO_CHANGE)
                    {
                        if (isExpired)
                        {
                            _logger.JalviviaWarning(message);
                        }
                        else
                        {
                            _logger.JalviviaInformation(message);
                        }
                        RefreshreadercacheAndRaiseLicensehaschanged(changedinfo);
                    }
                }
                else
                {
                    // This is the first license since start or since a failed download: the reader
                    // is refreshed, but no event is raised, as there is nothing to compare with.
                    if (isExpired)
                    {
                        _logger.JalviviaWarning(message);
                    }
                    else
                    {
                        _logger.JalviviaInformation(message);
                    }
                    _licensereader.ForceReReadFromDatabase();
                }

                return new LicenseCheckResult { Message = message, IsExpired = isExpired, IsSuccessful = !isExpired };
            }
        }
        catch (Exception ex)
        {
            // If the download itself threw, downloadedLicense is still null, so the next
            // successful check is treated as a first download.
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to download license from license server.");
            return new LicenseCheckResult { Message = $"Failed with '{ex.Message}' when trying to download license from license server.", IsExpired = false, IsSuccessful = false };
        }
        finally
        {
            // Runs on every return path, including both early returns and the catch.
            _lastDownloadedLicense = downloadedLicense;
        }
    }

    /// <summary>
    /// The reader is refreshed before any handler runs.
    /// </summary>
    private void RefreshreadercacheAndRaiseLicensehaschanged(LicenseChangedData changedinfo)
    {
        _licensereader.ForceReReadFromDatabase();
        LicenseHasChanged?.Invoke(this, changedinfo);
    }

    /// <summary>
    /// Checks are made in order and the first match wins: key newly set, key blanked, key
    /// different, then any other difference by GetHashCode. E.g. old key "A" with a blank new key
    /// gives ApikeyBlanked, and "A" to "B" gives ApikeyChanged.
    /// </summary>
    public class LicenseChangedData
    {
        public enum LicenseChangedType
        {
            NO_CHANGE = 0,
            ApikeySet = 1,
            ApikeyBlanked = 2,
            ApikeyChanged = 3,
            Otherchanges = 4
        }

        public LicenseChangedType TypeOfChange { get; set; } = LicenseChangedType.NO_CHANGE;
        public DorviLiaLicense? LicenseNew { get; set; } = null;
        public DorviLiaLicense? LicenseOld { get; set; } = null;

        public LicenseChangedData(DorviLiaLicense? oldLicense, DorviLiaLicense? newLicense)
        {
            LicenseOld = oldLicense;
            LicenseNew = newLicense;

            if (string.IsNullOrWhiteSpace(oldLicense?.Key) && !string.IsNullOrWhiteSpace(newLicense?.Key))
            {
                TypeOfChange = LicenseChangedType.ApikeySet;
            }
            else if (!string.IsNullOrWhiteSpace(oldLicense?.Key) && string.IsNullOrWhiteSpace(newLicense?.Key))
            {
                TypeOfChange = LicenseChangedType.ApikeyBlanked;
            }
            else if (oldLicense?.Key != newLicense?.Key)
            {
                TypeOfChange = LicenseChangedType.ApikeyChanged;
            }
            else if (oldLicense?.GetHashCode() != newLicense?.GetHashCode())
            {
                // Both keys are the same here, so any other difference is found only through the
                // licenses' GetHashCode values.
                TypeOfChange = LicenseChangedType.Otherchanges;
            }
            else
            {
                TypeOfChange = LicenseChangedType.NO_CHANGE;
            }
        }
    }
}
