/*
 * Watches configuration changes and stops the host when the join-by-ID settings differ from the
 * ones it started with. StartAsync registers this object with the config reader and then starts
 * the reader. On each change notification, Changed rebuilds the settings through ConfigAdapter and
 * compares them with the instance injected at startup. StopAsync stops the reader.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JoinById;

public class ConfigChangeHandler : IHostedService, IConfigChangeHandler
{
    private readonly ILogger<ConfigChangeHandler> _logger;
    private readonly JoinByIdConfig _config;
    private readonly IConfigReader _configReader;
    private readonly ConfigAdapter _configAdapter;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;

    public ConfigChangeHandler(
        JoinByIdConfig config,
        IConfigReader configReader,
        ConfigAdapter configAdapter,
        IHostApplicationLifetime hostApplicationLifetime,
        ILogger<ConfigChangeHandler> logger) 
    {
        _logger = logger;
        _config = config;
        _configReader = configReader;
        _configAdapter = configAdapter;
        _hostApplicationLifetime=hostApplicationLifetime;
    }
    /// <summary>
    /// Returns false when none of the listed IDs changed, and true otherwise, whether or not a stop
    /// was triggered.
    /// </summary>
    public bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
    {
        if (!changedIds.ContainsAny([
            ConfigIds.CalendarGroups,
            ConfigIds.CalendarConnections,
            ConfigIds.CalendarSyncThreads,
            ConfigIds.CalendarSyncMaxBodySizeBytes,
            ConfigIds.CalendarSyncWindowSizeHours,
            ConfigIds.ProvisioningQueueMaxSize,
            ConfigIds.ProvisioningBatchIntervalMs,
            ConfigIds.ProvisioningBatchSize,
            ConfigIds.CalendarUpdateQueueMaxSize]))
        {
            return false;
        }

        var newConfig = _configAdapter.GetConfig(configurationSet);

        // Equality with the startup instance decides the outcome. A change to a watched ID that
        // leaves the built settings equal does not stop the host.
        if (ConfigIsChanged(newConfig))
        {
            _logger.JalviviaInformation("Config change detected, restarting");
            _hostApplicationLifetime.StopApplication();
        }

        return true;
    }

    private bool ConfigIsChanged(JoinByIdConfig newConfig)
    {
        return !newConfig.Equals(_config);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Registered before Start so that changes the reader reports once it runs reach Changed.
        _configReader.AddChangeHandler(this);
        _configReader.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _configReader.Stop();
        return Task.CompletedTask;
    }
}
