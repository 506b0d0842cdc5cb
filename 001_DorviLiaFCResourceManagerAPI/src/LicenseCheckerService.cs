/*
 * Background service that polls the license and reports through
 * IsLicenseOkForAcceptingConnectRequests whether connect requests may be accepted. Each round
 * forces the reader to reload from the database. It then requires both a connect-host environment
 * and a valid license, and logs only when the state changes. The flag starts false, so requests
 * are refused until the first check passes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.DalroTra.Client;
using DorviLia.DalroTra.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;

namespace DorviLia.FC.ResourceManagerAPI;

public class LicenseCheckerService : BackgroundService, IConnectLicenseState
{
    private readonly ILogger<LicenseCheckerService> _logger;
    private readonly ILicenseReader _licenseReader;

    /// <summary>
    /// Null until the first check, so the first result, valid or not, is always logged.
    /// </summary>
    private bool? _lastKnownLicenseState;
    /// <summary>
    /// Volatile because the polling loop writes it while other threads read it through the
    /// property.
    /// </summary>
    private volatile bool _isLicenseOkForAcceptingConnectRequests;
    private TimeSpan _validPollInterval = TimeSpan.FromHours(1);
    private TimeSpan _invalidPollInterval = TimeSpan.FromMinutes(10);

    public LicenseCheckerService(ILicenseReader licenseReader, ILogger<LicenseCheckerService> logger)
    {
        _logger = logger;
        _licenseReader = licenseReader;
        _isLicenseOkForAcceptingConnectRequests = false;
    }

    public bool IsLicenseOkForAcceptingConnectRequests => _isLicenseOkForAcceptingConnectRequests;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            RefreshLicenseState();

            // Polls every hour while the license is valid and every ten minutes while it is
            // invalid, so a recovery is noticed sooner than an expiry.
            await Task.Delay(IsLicenseOkForAcceptingConnectRequests ? _validPollInterval : _invalidPollInterval, stoppingToken).IgnoreExceptions();
        }
    }

    private void RefreshLicenseState()
    {
        // A failed reload is only logged. The check below then runs against whatever state the
        // reader already holds.
        TryForceReReadFromDatabase();

        if (IsLicenseOk())
        {
            // Comparing with the last known state keeps repeated valid rounds from logging again.
            if (_lastKnownLicenseState != true)
            {
                LogLicenseHasTurnedValid();
            }
            _isLicenseOkForAcceptingConnectRequests = true;
            _lastKnownLicenseState = true;
        }
        else
        {
            if (_lastKnownLicenseState != false)
            {
                LogLicenseHasTurnedInvalid();
            }
            _isLicenseOkForAcceptingConnectRequests = false;
            _lastKnownLicenseState = false;
        }
    }

    private void TryForceReReadFromDatabase()
    {
        try
        {
            _licenseReader.ForceReReadFromDatabase();
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning($"Failed with '{ex.Message}' when trying to read license from database.");
        }
    }

    private bool IsLicenseOk()
    {
        return _licenseReader.IsConnecthostEnvironment() && _licenseReader.IsValid();
    }

    private void LogLicenseHasTurnedInvalid()
    {
        string logMessage = "ResourceManager will go IDLE, since the license is not an valid CONNECT license." + Environment.NewLine +
            "The web site with all web services will be NON-functional until the license is valid." + Environment.NewLine +
            "Please add either an apikey for an valid CONNECT license, or add an valid offline CONNECT license.";

        // With no license, the message names the machine id. Otherwise it adds one reason for each
        // failed condition, which can be both.
        DorviLiaLicense? license = _licenseReader.GetCurrentLicense();

        if (license == null)
        {
            logMessage += Environment.NewLine + "NOTE! No license was found in the database, or the machineid '" + MachineId() + "' is not correct for it.";
        }
        else
        {
            if (!_licenseReader.IsConnecthostEnvironment())
            {
                logMessage += Environment.NewLine + "License is missing option(s) for CONNECT hosting.";
            }
            if (!_licenseReader.IsValid())
            {
                logMessage += Environment.NewLine + "License is expired.";
            }
        }

        _logger.JalviviaWarning(logMessage);
    }

    private void LogLicenseHasTurnedValid()
    {
        _logger.JalviviaInformation("ResourceManager will go ACTIVE, since the license is an valid CONNECT license.");
    }

    private string MachineId()
    {
        return GatsbyClient.GetCurrentMachineIdGenerator().FindSystemID();
    }
}
