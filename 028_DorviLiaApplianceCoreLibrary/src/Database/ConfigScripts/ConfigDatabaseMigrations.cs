/*
 * Builds the migration set for the config database: the base class receives the bootstrap data,
 * logger and two fixed strings, and each registered script is constructed with the same Bootstrap
 * object the base exposes.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.ConfigScripts
{
    public class ConfigDatabaseMigrations : DatabaseMigrations
    {

        public ConfigDatabaseMigrations(BootstrapPersistentData bsd, ILogger<ConfigDatabaseMigrations> logger) : base(bsd, logger, "synergyconfig", "Unknown")
        {
            RegisterScript(new s101_CreateConfigTables(Bootstrap));
            RegisterScript(new s102_CreateConfigData(Bootstrap));
            RegisterScript(new s104_ResetEulaAgreement(Bootstrap));
            RegisterScript(new s105_BackfillDeviceCertificateCloudEnvironment(Bootstrap));
            RegisterScript(new s103_UpdateConfigContainer(Bootstrap));
        }
    }
}
