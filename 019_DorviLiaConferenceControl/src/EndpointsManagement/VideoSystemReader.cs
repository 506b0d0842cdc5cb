/*
 * Listens to config changes and passes the video systems list to registered
 * IVideoSystemsIpChangeHandler instances. Handlers are added with AddChangeHandler. Start and Stop
 * register and unregister this reader with the config reader, and Changed forwards only changes
 * that include the video systems setting.
 */
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    /// <summary>
    /// Follows the video systems setting (config id 1066) through the config reader and hands the
    /// whole list to its handlers each time that setting changes.
    /// </summary>
    public class VideoSystemReader : IConfigChangeHandler
    {
        private readonly IConfigReader _configReader;
        private readonly ILogger<VideoSystemReader> _logger;
        /// <summary>
        /// Locked on itself both when adding and when notifying, so a handler added during a
        /// notification waits until the loop ends.
        /// </summary>
        private readonly List<IVideoSystemsIpChangeHandler> _changeHandlers = new List<IVideoSystemsIpChangeHandler>();

        public VideoSystemReader(IConfigReader configReader, ILogger<VideoSystemReader> logger)
        {
            _configReader = configReader;
            _logger = logger;
        }

        public void AddChangeHandler(IVideoSystemsIpChangeHandler changeHandler)
        {
            lock (_changeHandlers)
            {
                _changeHandlers.Add(changeHandler);
            }
        }

        public void Start()
        {
            _configReader.AddChangeHandler(this);
        }

        public void Stop()
        {
            _configReader.RemoveChangeHandler(this);
        }

        public bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
        {
            if (!changedIds.Contains(ConfigIds.VideoSystems))
            {
                // Changes to other settings are acknowledged as handled without calling any
                // handler.
                return true;
            }

            // A missing setting becomes an empty list, so handlers always receive a list, and a
            // count of 0 is logged.
            var videoSystems = configurationSet.GetSingleConfiguration<List<VideoSystemViewModel>>(ConfigIds.VideoSystems) ?? new List<VideoSystemViewModel>();
            _logger.JalviviaInformation($"Video systems changed, {videoSystems.Count} systems");
            bool handled = true;
            lock (_changeHandlers)
            {
                foreach (var changeHandler in _changeHandlers)
                {
                    // The non-short-circuit &= calls every handler even after one returns false;
                    // for results true, false, true the method returns false.
                    handled &= changeHandler.Changed(videoSystems);
                }
            }
            return handled;
        }
    }
}
