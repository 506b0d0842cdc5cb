/*
 * Defines a migration set for the synergymordgud schema that registers s910_RemoveOldSchemas first
 * and then s102_DropExtensions.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using SkySql = DorviLia.Appliance.Core.Library.BaseSystem;
namespace DorviLia.Appliance.Core.Library.Database
{
    public class RemoveOldDbObjects : DatabaseMigrations
    {
        private readonly ILogger<RemoveOldDbObjects> _logger;

        public RemoveOldDbObjects(BootstrapPersistentData bsd,
        ILogger<RemoveOldDbObjects> logger) 
            : base(bsd, logger, "synergymordgud", "Unknown")
        {
            _logger = logger;
            RegisterScript(new CoreScripts.s910_RemoveOldSchemas(bsd));
            
            // An exception raised while creating or registering the extension script is logged at
            // debug level and swallowed, which leaves only the first script registered.
            try
            {
                RegisterScript(new CoreScripts.s102_DropExtensions(this.Bootstrap));
            }
            catch (Exception ex)
            {
                _logger.JalviviaDebug($"Removing extensions failed. But we dont care. It might be because of rights {ex.Message}");
            }

        }
    }
}
