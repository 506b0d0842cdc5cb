/*
 * Passes the synergyreports schema name to the base, then registers the meeting-report script (Id
 * 101) followed by the CDR-report script (Id 102).
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using Dapper;
using Microsoft.Extensions.Logging;


namespace DorviLia.Appliance.Core.Library.Database.ReportScripts;

public class ReportDatabaseMigrations : DatabaseMigrations
{
	public ReportDatabaseMigrations(BootstrapPersistentData bsd, ILogger<ReportDatabaseMigrations> logger) : base(bsd, logger, "synergyreports", "Unknown")
	{
			RegisterScript(new s101_CreateMeetingReportsTables(Bootstrap));
			RegisterScript(new s102_CreateCdrReportsTable(Bootstrap));
	}
}
