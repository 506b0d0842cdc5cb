/*
 * Registers s101_CreateStatsSchema as this migration set's one script and passes "synergyreports"
 * and "Unknown" to the base, as ReportDatabaseMigrations does. The script itself works in the
 * synergystats schema.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;


namespace DorviLia.Appliance.Core.Library.Database.StatsScripts;

public class StatsDatabaseMigrations : DatabaseMigrations
{
	public StatsDatabaseMigrations(BootstrapPersistentData bsd, ILogger<StatsDatabaseMigrations> logger) : base(bsd, logger, "synergyreports", "Unknown")
	{
			RegisterScript(new s101_CreateStatsSchema(Bootstrap));
	}
}
