/*
 * Registers the four synergyevents migration scripts with the DatabaseMigrations base and passes
 * the schema name and "Unknown" up to it. Each script is built from Bootstrap, which is readable
 * here because the base constructor has already run.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;


namespace DorviLia.Appliance.Core.Library.Database.LorraVoScripts;

public class LorraVoDatabaseMigrations : DatabaseMigrations
{
	public LorraVoDatabaseMigrations(BootstrapPersistentData bsd, ILogger<LorraVoDatabaseMigrations> logger) : base(bsd, logger, "synergyevents", "Unknown")
	{
			RegisterScript(new s101_CreateEventsTables(Bootstrap));
			RegisterScript(new s102_RandyNextGen(Bootstrap));
			RegisterScript(new s103_UpdateRawHash(Bootstrap));
			RegisterScript(new s104_DeleteAnalyzeFetchTracker(Bootstrap));
	}
}
