/*
 * Registers the single phonebook schema script, s301, passing the bootstrap data, the injected
 * logger and the strings "synergyevents" and "Unknown" to the base.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.Database.PhonebookScripts
{
    public class PhonebookDatabaseMigrations : DatabaseMigrations
    {
        public PhonebookDatabaseMigrations(BootstrapPersistentData bsd, ILogger<PhonebookDatabaseMigrations> logger)
            : base(bsd, logger, "synergyevents", "Unknown")
        {
            RegisterScript(new s301_CreatePhonebookTables(Bootstrap));
        }
    }
}
