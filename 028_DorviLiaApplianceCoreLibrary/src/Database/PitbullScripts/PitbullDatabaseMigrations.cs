/*
 * Registers the migration scripts for the synergypitbull schema in a fixed order. Table creation
 * comes first, and indexes and analyze functions come last, whatever the environment. Between
 * them, user creation and the report parameters table are added only when STIG mode is off and a
 * cloud helper is supplied that reports it is not in the suite cloud.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database.PitbullScripts;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.Database.PitbullScripts
{
    public class PitbullDatabaseMigrations : DatabaseMigrations
    {
        public PitbullDatabaseMigrations(BootstrapPersistentData bsd, 
            IStigHelper stigHelper, 
            ISuiteCloudHelper skyCloudHelper,
            ILogger<PitbullDatabaseMigrations> logger)
            : base(
                  bsd,
                  logger,
                  schemaname: "synergypitbull",
                  applicationname: "Unknown")
        {
            RegisterScript(new s500_CreatePitbullTables(Bootstrap));

            // A null skyCloudHelper stops the && chain before IsInSuiteCloud is called, so the
            // whole block is skipped instead of throwing.
            if (stigHelper.IsStigModeEnabled() == false && skyCloudHelper != null && skyCloudHelper.IsInSuiteCloud() == false)
            {
                if (DatabaseHelper.UserExists(StaticConfigurations.PitbullAuth.Username, true) == false)
                {
                    RegisterScript(new s501_EnsurePitbullUser(Bootstrap));
                }
                if (DatabaseHelper.UserExists(StaticConfigurations.GrafanaAuth.Username, true) == false)
                {
                    RegisterScript(new s502_EnsureGrafanaUser(Bootstrap));
                }
                // Comes after the user scripts because its GRANT names the Grafana user.
                RegisterScript(new s503_CreateReportParameters(Bootstrap));
            }

            RegisterScript(new s504_CreatePitbullTablesIndexes(Bootstrap));
            RegisterScript(new s505_CreateAnalyzeFunctions(Bootstrap));
        }
    }
}
