/*
 * Defines two migration sets on the same base class. One registers the core schema scripts and the
 * other registers only the extension script, so extensions are handled through a separate
 * instance. Both pass the same "telvaro" and "Unknown" arguments to the base constructor and give
 * each script the base's Bootstrap data.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts;

public class CoreDatabaseMigrations : DatabaseMigrations
    {
        public CoreDatabaseMigrations(DorviLia.Appliance.Core.Library.Database.Bootstrap.BootstrapPersistentData bsd, ILogger<CoreDatabaseMigrations> logger) : base(bsd, logger, "telvaro", "Unknown")
        {
          // Registration follows the script ids from 101 to 112. Each script gets the base's
          // Bootstrap property rather than the raw bsd argument.
          RegisterScript(new s101_CreateCoreTables(Bootstrap));
          RegisterScript(new s102_CreateCoreMeetingTables(Bootstrap));
          RegisterScript(new s103_CreateLicenseTable(Bootstrap));
          RegisterScript(new s105_ZookeeperserversTables(Bootstrap));
          RegisterScript(new s106_AppliancesTables(Bootstrap));
          RegisterScript(new s107_CreateForwardedMeetingTable(Bootstrap));
          RegisterScript(new s108_Cleanup(Bootstrap));
          RegisterScript(new s109_CreateCoreUserTables(Bootstrap));
          RegisterScript(new s111_DropSynergyeventsSchema(Bootstrap));
          RegisterScript(new s112_CreateUsageReportTable(Bootstrap));
        }
    }

public class DatabaseExtensionHandling : DatabaseMigrations
{
  private readonly ILogger<DatabaseExtensionHandling> _logger;

  public DatabaseExtensionHandling(
    DorviLia.Appliance.Core.Library.Database.Bootstrap.BootstrapPersistentData bsd,
    ILogger<DatabaseExtensionHandling> logger
  ) : base(bsd, logger, "telvaro", "Unknown")
  {
    _logger = logger;
    // The catch covers only building and registering the script. If either fails, the error is
    // logged and the instance is left without that script.
    try
    {
      RegisterScript(new s101_CreateExtensions(Bootstrap));
    }
    catch (System.Exception e)
    {
      _logger.JalviviaError(e, "Something went wrong while create or drop extensions for database. " + e.Message);
    }
  }
}
