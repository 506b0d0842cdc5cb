/*
 * Migration set for the synergycallrecords schema, which it names to DatabaseMigrations; it
 * registers s700 before s701 because s701 alters the table s700 creates.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CallRecordsScripts;


public class CallRecordsMigrations : DatabaseMigrations
{
  public CallRecordsMigrations(BootstrapPersistentData bsd, ILogger<CallRecordsMigrations> logger) : base(bsd, logger, "synergycallrecords")
  {
    RegisterScript(new s700_CreateCallRecordTables(Bootstrap));
    RegisterScript(new s701_DataMigrationDueToNotAlwaysPrebooked(Bootstrap));
  }
}
