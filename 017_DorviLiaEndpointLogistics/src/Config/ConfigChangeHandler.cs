/*
 * Handles a pushed configuration set. Sets with no changed applications, and calls with a null
 * change list, are only logged. Otherwise the set's id becomes the heartbeat's config version, the
 * supplier reads the set's values, and the booking manager is started. Every path returns true.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.EndpointLogistics.EndpointBookingMacro;

namespace DorviLia.EndpointLogistics.Config
{
    public class ConfigChangeHandler : IConfigChangeHandler
    {
        private readonly ILogger<ConfigChangeHandler> _logger;
        private readonly ConfigSupplier _configSupplier;
        private readonly HeartBeatDataCache _heartBeatDataCache;
        private readonly EndpointBookingManager _bookingManager;

        public ConfigChangeHandler(ILogger<ConfigChangeHandler> logger, ConfigSupplier configSupplier, HeartBeatDataCache heartBeatDataCache, EndpointBookingManager bookingManager)
        {
            _logger = logger;
            _configSupplier = configSupplier;
            _heartBeatDataCache = heartBeatDataCache;
            _bookingManager = bookingManager;
        }

        bool IConfigChangeHandler.Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
        {
            _logger.JalviviaInformation("New configuration received. ID = " + configurationSet.ConfigurationSetId);

            if (configurationSet.ChangedApplications.Count == 0)
            {
                return true;
            }

            if (changedIds is null)
            {
                return true;
            }

            // Set before the values are read, so if GetConfigValues throws, the heartbeat already
            // reports the new id.
            _heartBeatDataCache.ConfigVersion = configurationSet.ConfigurationSetId;

            _configSupplier.GetConfigValues(configurationSet);
            // Comes after GetConfigValues, so the manager is started only once the new set has
            // been read.
            _bookingManager.Start();
            
            return true;
        }
    }
}
