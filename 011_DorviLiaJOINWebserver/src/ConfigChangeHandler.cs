/*
 * Applies live configuration changes to the web server. The config reader calls Changed with each
 * new configuration set, and the handler converts it into ApplicationSettings. It then either
 * publishes a fresh snapshot to JoinWebServerConfigurationStore or, when emulator availability,
 * emulator basic auth or sensor tracking differ from the current snapshot, stops the host instead.
 * A lock lets only one Changed call at a time get past the id filter, and a restart flag turns
 * every later change into a no-op once a stop has been requested.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using static DorviLia.Appliance.Core.Library.Config.ConfigIds;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorviLia.JOIN.Webserver;

public class ConfigChangeHandler : IHostedService, IConfigChangeHandler
{
    private readonly ILogger<ConfigChangeHandler> _logger;
    private readonly ISuiteCloudHelper _suiteCloudHelper;
    private readonly JoinWebServerConfigurationStore _configurationStore;
    private readonly IConfigReader _configReader;
    private readonly ConfigAdapter _configAdapter;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    /// <summary>
    /// Serializes Changed so the compare-then-publish in ApplyConfiguration runs for one
    /// configuration set at a time.
    /// </summary>
    private readonly Lock _reloadLock = new();
    /// <summary>
    /// Set once a stop has been requested and never cleared; after that nothing is compared or
    /// published.
    /// </summary>
    private bool _restartRequested;

    public ConfigChangeHandler(
        JoinWebServerConfigurationStore configurationStore,
        IConfigReader configReader,
        ConfigAdapter configAdapter,
        IHostApplicationLifetime hostApplicationLifetime,
        ILogger<ConfigChangeHandler> logger,
        ISuiteCloudHelper suiteCloudHelper)
    {
        _logger = logger;
        _suiteCloudHelper = suiteCloudHelper;
        _configurationStore = configurationStore;
        _configReader = configReader;
        _configAdapter = configAdapter;
        _hostApplicationLifetime = hostApplicationLifetime;
    }
    
    public bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
    {
        List<ConfigIds> configIdList =
        [
            APIEWSEmulatorEnabled,
            JoinLogLevel,
            DatabaseLogLevel,
            EnableUnbooking,
            EndpointHardware,
            EndpointConfiguration,
            ViewRooms,
            EndpointSystemSettings,
            TapSwipeReader,
            VideoPlatform,
            VideoControlEnabled,
            APIEWSEmulatorAuthenticationEnabled,
            BcitBroadcastRPDiagnosticHours,
            BcitBroadcastRPDiagnosticSeconds
        ];
        // Sets that touch none of the listed ids are reported as handled without taking the lock
        // or converting anything.
        if (!changedIds.ContainsAny(configIdList))
        {
            return true;
        }
        using var reloadLock = _reloadLock.EnterScope();
        // A stop is already underway, so the new set is accepted but ignored.
        if (_restartRequested)
        {
            return true;
        }

        try
        {
            // Every setting is stamped with the set id as its version, so for set 42 each
            // ConfigValue carries ConfigVersion 42.
            var map = configurationSet.ConfigurationSettings.Select(setting => new ConfigValue
            {
                ConfigId = setting.ConfigId,
                Value = setting.Value,
                ConfigVersion = configurationSet.ConfigurationSetId
            }).ToList();

            var settings = _configAdapter.ConvertToApplicationSettings(map);
            ApplyConfiguration(settings);
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; returning false reports the failure to the
            // reader, and a conversion that throws leaves the store untouched.
            _logger.JalviviaError(
                $"Failed to apply configuration version {configurationSet.ConfigurationSetId} ({ex.GetType().Name}); keeping the current configuration.");
            return false;
        }
    }

    internal void ApplyConfiguration(ApplicationSettings settings)
    {
        if (_restartRequested)
        {
            return;
        }

        var currentSettings = _configurationStore.Current.Settings;
        // Example: if the current settings have the emulator disabled and the new set enables it,
        // the flag is set and the host is asked to stop, so these settings are never published by
        // this process.
        if (RequiresRestart(currentSettings, settings))
        {
            _restartRequested = true;
            _logger.JalviviaInformation(
                $"Configuration version {settings.ConfigVersion} changes feature availability or authentication mode; restarting.");
            _hostApplicationLifetime.StopApplication();
            return;
        }

        // Building the snapshot recomputes the emulator user list from the new settings before any
        // reader can see it.
        var configuration = new JoinWebServerConfiguration(settings);
        _configurationStore.Publish(configuration);
        _logger.JalviviaInformation($"Applied configuration version {settings.ConfigVersion}.");
    }

    private static bool RequiresRestart(
        ApplicationSettings current,
        ApplicationSettings settings) =>
        settings.APIEWSEmulatorEnabled != current.APIEWSEmulatorEnabled ||
        settings.APIEWSEmulatorBasicAuthEnabled != current.APIEWSEmulatorBasicAuthEnabled ||
        settings.DisableSensorTracking != current.DisableSensorTracking;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A missing cloud basic-auth setting is only logged; startup continues.
        if (_suiteCloudHelper.IsInSuiteCloud() &&
            !_configurationStore.Current.Settings.APIEWSEmulatorBasicAuthEnabled)
        {
            _logger.JalviviaError("APIEWSEmulatorBasicAuthEnabled is required when running in the cloud");
        }
        // Registration precedes Start and Stop precedes removal, so the handler stays attached for
        // the whole time the reader runs.
        _configReader.AddChangeHandler(this);
        _configReader.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _configReader.Stop();
        _configReader.RemoveChangeHandler(this);
        return Task.CompletedTask;
    }
}
