using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Services
{
    /// <summary>
    /// Service for triggering and handling config related notifications to update UI lists when config is deployed, used for the e.g. the add/edit gateway sub-equipid dropdown.
    /// </summary>
    public class ConfigNotificationService
    {
        /// <summary>
        /// Event triggered when a new config is fully deployed.
        /// </summary>
        public event Action<FullConfig>? OnConfigDeployed;

        /// <summary>
        /// Triggers the OnConfigDeployed event with the provided full config.
        /// </summary>
        /// <param name="config">The full config that was deployed.</param>
        public void TriggerOnConfigDeployed(FullConfig config)
        {
            // Handlers run synchronously on the caller's thread. With no subscribers this does
            // nothing, and an exception in one handler stops the later ones and reaches the
            // caller.
            OnConfigDeployed?.Invoke(config);
        }
    }
}
