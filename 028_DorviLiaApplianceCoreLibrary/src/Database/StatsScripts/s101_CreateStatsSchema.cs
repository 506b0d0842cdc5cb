/*
 * Holds a repeatable migration that creates the synergystats schema and four tables for
 * calendar-sync iterations, per-calendar sync status, meeting timing samples and errors, each with
 * an index where one is listed. The statements are written to survive reruns, using IF NOT EXISTS
 * guards and a DROP ... IF EXISTS.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;


namespace DorviLia.Appliance.Core.Library.Database.StatsScripts;

public class s101_CreateStatsSchema : SimpleScriptBase
{
	/// <summary>
	/// Only forwards bsd; the SQL uses nothing from it.
	/// </summary>
	public s101_CreateStatsSchema(BootstrapPersistentData bsd) : base(bsd)
	{
	}

	public override int Id => 101;
	public override string Name => nameof(s101_CreateStatsSchema);
	public override bool IsRepeatable => true;

	/// <summary>
	/// The DROP runs every time the script runs and removes jbid_calendarsynciterations, with its
	/// rows, whenever that table exists; the other tables keep their data because CREATE ... IF NOT
	/// EXISTS skips them. The uuid_generate_v4() defaults need that function already in the
	/// database, since PostgreSQL resolves it when the table is created and this script does not
	/// create the extension.
	/// </summary>
	protected override string Script => @"CREATE SCHEMA IF NOT EXISTS synergystats;

-- Renamed from jbid_calendarsynciterations to calendarsynciterations
DROP TABLE IF EXISTS synergystats.jbid_calendarsynciterations;

CREATE TABLE IF NOT EXISTS synergystats.calendarsynciterations (
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    Application text NOT NULL,
    Starttime timestamptz NOT NULL DEFAULT now(),
    Endtime timestamptz,
    TotalCalendars int NOT NULL,
    ProcessedCalendars int NOT NULL,
    ProcessedMeetings int NOT NULL,
    CalendarApiErrors int NOT NULL,
    CalendarApiSuccesses int NOT NULL,
    CreatedAt timestamptz DEFAULT now(),
    ModifiedAt timestamptz DEFAULT now()
);

CREATE INDEX IF NOT EXISTS idx_application_starttime ON synergystats.calendarsynciterations (application, starttime);

CREATE TABLE IF NOT EXISTS synergystats.jbid_calendarsyncstatus (
    Calendar text NOT NULL PRIMARY KEY,
    LastSuccess timestamptz,
    LastFailure timestamptz,
    ConsecutiveFailures int NOT NULL,
    LastErrorMessage text,
    CreatedAt timestamptz DEFAULT now(),
    ModifiedAt timestamptz DEFAULT now()
);

CREATE INDEX IF NOT EXISTS idx_lastfailure ON synergystats.jbid_calendarsyncstatus (LastFailure);

CREATE TABLE IF NOT EXISTS synergystats.jbid_meetingsamples (
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    MeetingId text NOT NULL,
    JbidProcessingTime interval NOT NULL,
    CreatedAt timestamptz DEFAULT now(),
    ModifiedAt timestamptz DEFAULT now()
);

CREATE INDEX IF NOT EXISTS idx_modifiedat ON synergystats.jbid_meetingsamples (ModifiedAt);

CREATE TABLE IF NOT EXISTS synergystats.jbid_error (
    Id text NOT NULL PRIMARY KEY,
    ErrorMessage text NOT NULL,
    CreatedAt timestamptz DEFAULT now(),
    ModifiedAt timestamptz DEFAULT now()
);";
}
