/*
 * Applies a changed configuration set to the shared Config, then resets the Webex access token and
 * restarts every receiver through the receivers manager. Nothing is applied when no application
 * changed or the id list is null. Changed returns true on every path.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.Receivers;
using System.Reflection.Metadata;

namespace DorviLia.lorravo.ConfigManagement
{
	public class ConfigChangeHandler: IConfigChangeHandler
	{
		public ConfigChangeHandler(
			IConfig<Config> config,
			IReceiversManager receiversManager,
			HeartBeatDataCache heartBeatDataCache,
			WebexCommandWrapper webexCommandWrapper,
			ILogger<ConfigChangeHandler> logger)
		{
			// The injected IConfig<Config> must be a Config instance, or this cast throws
			// InvalidCastException.
			this.config = (Config)config;
			ReceiversManager = receiversManager;
			this.webexCommandWrapper = webexCommandWrapper;
			_logger = logger;
		}

		bool IConfigChangeHandler.Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
		{
			if (configurationSet.ChangedApplications.Count == 0)
			{
				return true;
			}

			// Only null skips the update; an empty list still goes on, because the ids themselves
			// are never read.
			if (changedIds == null)
			{
				return true;
			}

			// The config is copied first, so the token reset and the restarted receivers see the
			// new values.
			config.ConfigSetToConfig(configurationSet);
			webexCommandWrapper.ResetAccessToken();
			RestartAllServices();
			_logger.JalviviaInformation("Config changed. Config: " + config.ToString());
			return true;
		}

		/// <summary>
		/// Start is only called once Stop has finished. Being async void, this is not awaited, so
		/// Changed returns before the restart is done.
		/// </summary>
		private async void RestartAllServices()
		{
			await ReceiversManager.Stop();
			await ReceiversManager.Start();
		}

		// Backing variables
		readonly ILogger<ConfigChangeHandler> _logger;

		// Variables
		IReceiversManager ReceiversManager;
		Config config;
		WebexCommandWrapper webexCommandWrapper;

	}
}
