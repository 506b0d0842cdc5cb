/*
 * Holds migration scripts 117 to 122 for the synergyjoin schema. Most of them only supply SQL to
 * SimpleScriptBase. s120 overrides Run so it can merge calendar ids that differ only in letter
 * case before the base runs its lowercasing SQL.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts;

class s117_CreateForceObtpTable : SimpleScriptBase
{
    public s117_CreateForceObtpTable(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 117;
    public override string Name => "s117_CreateForceObtpTable";

    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    public override bool IsRepeatable => true;

    /// <summary>
    /// The alias is the primary key, so each alias can be stored at most once.
    /// </summary>
    protected override string Script => @"
            CREATE TABLE IF NOT EXISTS synergyjoin.forceobtp
            (
                alias text NOT NULL,
                CONSTRAINT forceobtp_pkey PRIMARY KEY (alias)
            );";
}

class s118_MeetingParticipantEntryPoint : SimpleScriptBase
{
    public s118_MeetingParticipantEntryPoint(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 118;
    public override string Name => "s118_MeetingParticipantEntryPoint";

    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    /// <summary>
    /// Repeating the drop is harmless because of IF EXISTS.
    /// </summary>
    public override bool IsRepeatable => true;

    protected override string Script => @"  -- This table was never used (the table was instead created in telvaRo) 
  DROP TABLE IF EXISTS synergyjoin.meetingparticipantentrypoint;";
}

public class s119_PeopleCount : SimpleScriptBase
{
    public s119_PeopleCount(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 119;
    public override string Name => "s119_PeopleCount";

    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    public override bool IsRepeatable => true;

    /// <summary>
    /// Parentheses do not turn DISTINCT into DISTINCT ON: it applies to the whole output row. Each
    /// sensor, calendar and meeting group yields its maximum positive people count. The value::int
    /// cast requires every peoplecount value to be integer text.
    /// </summary>
    protected override string Script => @"create or replace view synergyjoin.view_peoplecount
as
select distinct (s.sensorid),
	max(s.value::int) as peoplecount,
	s.calendarid, s.scheduledmeetingid
from
	synergyjoin.sensordata s
where
	s.sensortype = 'peoplecount'::text
	and s.value::int > 0
group by
	s.sensorid, s.calendarid,s.scheduledmeetingid;";
}

public class s120_NormalizeCalendarSyncStateIds : SimpleScriptBase
{
    public s120_NormalizeCalendarSyncStateIds(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 120;
    public override string Name => "s120_NormalizeCalendarSyncStateIds";

    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    /// <summary>
    /// This script is not repeatable, so it runs once.
    /// </summary>
    public override bool IsRepeatable => false;

    protected override string Script => @"UPDATE synergyjoin.calendarsyncstate
SET calendarid = lower(calendarid)
WHERE calendarid <> lower(calendarid);";

    /// <summary>
    /// Example: the ids "ABC", "abc" and "Abc" group under "abc". The first row returned is kept
    /// and flagged for a full sync, the other two are deleted, and the base SQL then lowercases the
    /// kept id. Which row is kept depends on the order the rows come back, since the query has no
    /// ORDER BY. A null calendarid makes ToLowerInvariant throw. Ids without a case-duplicate are
    /// left to the base SQL alone.
    /// </summary>
    public override int? Run(IDbConnection db)
    {
        var updated = db.Query<string>(@"SELECT calendarid
FROM synergyjoin.calendarsyncstate")
            .GroupBy(calendarId => calendarId.ToLowerInvariant(), StringComparer.Ordinal)
            .Where(group => group.Count() > 1);

        var changed = 0;
        foreach (var group in updated)
        {
            var canonicalCalendarId = group.First();
            // Execute returns the number of affected rows, so changed sums both the updates and
            // the deletes.
            changed += db.Execute(
                @"UPDATE synergyjoin.calendarsyncstate
SET synccookie = NULL, pendingfullsync = true
WHERE calendarid = @calendarId",
                new { calendarId = canonicalCalendarId });

            // This deletes every other spelling in the group by exact match, so lowercasing cannot
            // leave several rows with one id.
            changed += db.Execute(
                @"DELETE FROM synergyjoin.calendarsyncstate
WHERE calendarid = ANY(@calendarIds)",
                new { calendarIds = group.Skip(1).ToArray() });
        }

        // base.Run executes Script. Its result is an int?, so if it returns null the total is null
        // too.
        var baseRunResult = base.Run(db);
        return changed + baseRunResult;
    }
}

public class s121_CalendarSubscriptions : SimpleScriptBase
{
    public s121_CalendarSubscriptions(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 121;
    public override string Name => "s121_CalendarSubscriptions";

    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    public override bool IsRepeatable => true;

    protected override string Script => @"CREATE TABLE IF NOT EXISTS synergyjoin.calendarsubscriptions
(
   id text PRIMARY KEY,
   calendarid TEXT NOT NULL,
   resourceid TEXT NOT NULL,
   expires TIMESTAMPTZ NOT NULL,
   created TIMESTAMPTZ NOT NULL,
   modified TIMESTAMPTZ NOT NULL
);";
}

public class s122_PopulateGatewayColumns : SimpleScriptBase
{
    public s122_PopulateGatewayColumns(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    public override int Id => 122;
    public override string Name => "s122_PopulateGatewayColumns";

    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    /// <summary>
    /// This script is not repeatable, so it runs once.
    /// </summary>
    public override bool IsRepeatable => false;

    /// <summary>
    /// Gateways are matched through the scheduled meeting id recorded with source
    /// 'JoinScheduledMeetingId' to the entry point that has an empty participant alias. When either
    /// column qualifies, both meetingid and meetingurl are set from the entry point, including one
    /// that was already filled.
    /// </summary>
    protected override string Script => @"UPDATE synergyjoin.gateways AS g
SET meetingid = ep.meetingid,
    meetingurl = ep.url
FROM telvaro.externalmeetingidentifier AS ident
JOIN telvaro.meetingparticipantentrypoint AS ep
  ON ep.meeting_autoid = ident.meeting_autoid
 AND ep.participantalias = ''
WHERE ident.externalmeetingsource = 'JoinScheduledMeetingId'
  AND ident.externalmeetingidentifier = g.scheduledmeetingid
  AND (
    (g.meetingid IS NULL AND ep.meetingid IS NOT NULL)
    OR
    (g.meetingurl IS NULL AND ep.url IS NOT NULL)
  );";
}
