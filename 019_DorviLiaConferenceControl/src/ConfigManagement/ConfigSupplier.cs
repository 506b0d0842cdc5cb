/*
 * Hosted service that watches configuration changes and stops the application when the mapped
 * configuration differs from the first one it saw. The constructor registers the instance as a
 * change handler on the config reader, and StartAsync starts the reader. On each change
 * notification, the changed set is mapped into a new Config through ConfigAdapter. The first
 * result is kept as the baseline, and any later result that is not equal to it makes the service
 * call StopApplication.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace DorviLia.ConferenceControl.ConfigManagement
{
    public class ConfigSupplier: IHostedService, IConfigChangeHandler
    {
        private readonly BootstrapPersistentData _bootstrapConfig;
        private readonly IConfigReader _configReader;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly ILogger<ConfigSupplier> _logger;
        private readonly ConfigAdapter _configAdapter;
        /// <summary>
        /// Baseline configuration; null until the first change notification arrives, then never
        /// replaced.
        /// </summary>
        private Models.Config.Config _config;

        public ConfigSupplier(
            ConfigAdapter configAdapter, 
            BootstrapPersistentData bootstrap, 
            IConfigReader configReader, 
            IHostApplicationLifetime hostApplicationLifetime, 
            ILogger<ConfigSupplier> logger)
        {
            _configAdapter = configAdapter;
            _bootstrapConfig = bootstrap;
            _configReader = configReader;
            _hostApplicationLifetime = hostApplicationLifetime;
            _logger = logger;

            // Registration happens at construction, before StartAsync starts the reader.
            _configReader.AddChangeHandler(this);
        }

        public bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
        {
            // The asynchronous check is run to completion on the calling thread before the
            // notification returns.
            TriggerRestartIfConfigChanged(configurationSet).GetAwaiter().GetResult();
            // Returns true whatever the outcome of the comparison.
            return true;
        }

        private async Task TriggerRestartIfConfigChanged(ChangedConfigurationSet configurationSet)
        {
            var newConfig = new Models.Config.Config();
            _configAdapter.MapConfigResult(newConfig, configurationSet.ConfigurationSettings);

            // The first notification only records the baseline and never stops the application.
            if (_config == null)
            {
                _config = newConfig;
                return;
            }

            // Equality is decided by Config.Equals, so what counts as a change depends on that
            // method.
            if (!_config.Equals(newConfig))
            {
                _logger.JalviviaInformation("Config changed, triggering restart");
                _hostApplicationLifetime.StopApplication();
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.JalviviaInformation("Starting config supplier!");
            // Starts the reader, which delivers later changes to Changed.
            _configReader.Start();
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.JalviviaInformation("Stopping config supplier!");
            _configReader.Stop();
        }
    }
}
