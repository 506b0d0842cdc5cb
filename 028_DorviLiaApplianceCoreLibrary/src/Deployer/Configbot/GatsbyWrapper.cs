/*
 * Obtains and caches a license for the appliance through a GatsbyClient, and prefers an offline
 * license string over an online request. Callers set it up with SetAPIKeyAndDomains,
 * SetOfflineLicense, SetProxy and SetLicenseUsage. GetDorviLiaLicense then runs RefreshLicense,
 * which loads a stored license keyed by the client's machine id, validates the offline license or
 * requests one online, and saves the chosen key back. CurrentLicense is the shared state: once it
 * is set, database loads stop, but every refresh still re-parses the offline string or sends a new
 * online request.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Client;
using DorviLia.DalroTra.Enums;
using DorviLia.DalroTra.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot;

public class GatsbyWrapper : IGatsbyWrapper
{
    /// <summary>
    /// Gets whether an API key has been set. Use this to determine if online license activation is available.
    /// </summary>
    public bool HasAPIKey => !string.IsNullOrWhiteSpace(APIKey);

    /// <summary>
    /// Gets whether an offline license is being used. Local license validation is available when true.
    /// </summary>
    public bool IsOffline => OfflineLicense.Length > 10;

    /// <summary>
    /// Default base address for the client. LicenseServerUrlOverride replaces it only if it is set
    /// before the constructor runs, because the URI is fixed when the client is built.
    /// </summary>
    private static string licenseServerUrl = "https://licensing.vendor.example/gatsby/api/v3/";

    /// <summary>
    /// Target URL - for internal testing. Set to null to use defaults
    /// </summary>
    public static string? LicenseServerUrlOverride = null;

    private WebProxy? _proxy;

    private ILogger<GatsbyWrapper>? _logger;

    private readonly IVersionInfo _versionInfo;

    private GatsbyClient LicenseClient;

    private DorviLiaLicense? CurrentLicense;

    private readonly bool SuppressLog;

    public string Domains = string.Empty;

    public string APIKey { get; private set; } = string.Empty;

    public string OfflineLicense = string.Empty;

    /// <summary>
    /// Usage pairs sent with every online request. The constructor seeds one entry, and
    /// SetLicenseUsage adds or overwrites entries.
    /// </summary>
    private readonly Dictionary<string, string> licenseUsage = new Dictionary<string, string>();

    private readonly LicenseRepository licenseRepository;

    public GatsbyWrapper(BootstrapPersistentData bootstrap, LicenseRepository licenseRepository, ILogger<GatsbyWrapper> logger, IVersionInfo versionInfo)
    {
        bool suppressLog = false;
        this.licenseRepository = licenseRepository;
        _logger = logger;
        _versionInfo = versionInfo;
        CurrentLicense = null;
        // The client starts with an empty API key. SetAPIKeyAndDomains supplies the real key
        // later.
        LicenseClient = new GatsbyClient(new Uri(LicenseServerUrlOverride ?? licenseServerUrl), "", logger, suppressLog);
        SuppressLog = suppressLog;
        SetLicenseUsage("linux-distro", "container");
    }

    public bool IsValid(DorviLiaLicense lic)
    {
        return LicenseClient.IsValid(lic);
    }

    /// <summary>
    /// Sets the API key and domains used when requesting a license online.
    /// </summary>
    /// <param name="apikey">API key.</param>
    /// <param name="domains">Domains sent with the license request.</param>
    public void SetAPIKeyAndDomains(string apikey, string domains)
    {
        LicenseClient.SetApiKey(apikey);
        APIKey = apikey;
        Domains = domains;
    }

    /// <summary>
    /// Set the offline license key for the appliance. This will take priority over any online license, and be validated offline.
    /// </summary>
    /// <param name="licensechipper">An offline license token issued for this appliance. </param>
    public void SetOfflineLicense(string licensechipper)
    {
        if (!(OfflineLicense == licensechipper))
        {
            OfflineLicense = licensechipper;
        }
    }

    public void SetProxy(WebProxy proxy)
    {
        _proxy = proxy;
    }

    public void SetLicenseUsage(string key, string value)
    {
        // A null or empty value is ignored rather than clearing the key, so this method cannot
        // remove an entry.
        if (!string.IsNullOrEmpty(value))
        {
            licenseUsage[key] = value;
        }
    }

    private void LoadCurrentLicenseFromDatabase()
    {
        // Skips the repository when a license is already held or an offline string is set, because
        // the offline path replaces CurrentLicense anyway.
        if (CurrentLicense != null || IsOffline)
        {
            return;
        }

        // The lookup uses the client's machine id, which is the same key SaveCurrentlicense writes
        // with.
        string currentLicense = licenseRepository.GetCurrentLicense(LicenseClient.GetMachineId());
        if (!string.IsNullOrEmpty(currentLicense))
        {
            CurrentLicense = LicenseClient.ParseLicense(currentLicense);
        }
    }

    private bool RefreshLicense()
    {
        try
        {
            // An online request needs an API key, so the method stops here unless an offline
            // string is present.
            if (!HasAPIKey && !IsOffline)
            {
                _logger.JalviviaWarning("Missing API Key - add your api key in the config tool");
                return false;
            }

            LoadCurrentLicenseFromDatabase();
            if (IsOffline)
            {
                DorviLiaLicense? offlineLicense = LicenseClient.ParseLicense(OfflineLicense);
                // Rejects an offline string that fails to parse or whose ExpireAt is earlier than
                // the current UTC time. CurrentLicense keeps any earlier value.
                if (offlineLicense == null || offlineLicense.ExpireAt < DateTime.UtcNow)
                {
                    _logger.JalviviaWarning("Offline license key is missing or expired");
                    return false;
                }

                CurrentLicense = offlineLicense;
                SaveCurrentlicense();
                _logger.JalviviaInformation("OFFLINE license has been selected.");
                return true;
            }

            try
            {
                // Sends the domains, the running version, the usage map and the optional proxy.
                // Only an HTTP 200 response is accepted.
                RequestLicenseResponseV2 requestLicenseResponse = LicenseClient.RequestLicenseV3(1, Domains, ProductTypeIDs.Gatsby, _versionInfo.GetVersion(), licenseUsage, false, _proxy);
                if (requestLicenseResponse.StatusCode == HttpStatusCode.OK)
                {
                    CurrentLicense = LicenseClient.ParseLicense(requestLicenseResponse.LicenseKey);
                    _logger.JalviviaDebug("Downloaded new license");
                    SaveCurrentlicense();
                    _logger.JalviviaInformation("ONLINE license has been selected.");
                    return true;
                }

                // On any other status CurrentLicense is left unchanged, so an earlier license can
                // still be returned.
                if (!SuppressLog)
                {
                    _logger.JalviviaError("Problem setting up license, api returned: " + requestLicenseResponse.ErrorMessage);
                }

                return false;
            }
            catch (Exception ex)
            {
                if (!SuppressLog)
                {
                    _logger.JalviviaError("Problem setting up license: " + ex.Message);
                }

                return false;
            }
        }
        catch (Exception ex2)
        {
            // Catches failures outside the request itself, such as the repository load or parsing
            // the offline string.
            _logger.JalviviaError($"Problem during init of gatsbywrapper {ex2}");
            return false;
        }
    }

    private void SaveCurrentlicense()
    {
        // Only a license that has a key is persisted, stored against the machine id.
        if (CurrentLicense?.Key != null)
        {
            licenseRepository.SaveLicense(CurrentLicense.Key, LicenseClient.GetMachineId());
        }
    }

    public DorviLiaLicense GetDorviLiaLicense()
    {
        // The refresh result is discarded. A failure shows only as a default DorviLiaLicense when
        // no license was ever set.
        RefreshLicense();
        return CurrentLicense ?? new DorviLiaLicense();
    }

    public bool SendUsageReports(List<UsageReportItem> usageReports)
    {
        // Uses the same client and proxy. Any status other than 200 gives false, and exceptions
        // from the client reach the caller.
        UsageReportResponse usageReportResponse = LicenseClient.SendUsageReports(usageReports, _proxy);
        return usageReportResponse.StatusCode == HttpStatusCode.OK;
    }
}
