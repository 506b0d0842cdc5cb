/*
 * Holds one repeatable migration that creates the calendar meeting report table in synergyreports,
 * along with its participants and invitees child tables. Every object is guarded with IF NOT
 * EXISTS, so running it again on a database that already has them changes nothing.
 * SimpleScriptBase hashes and executes the Script text.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;


namespace DorviLia.Appliance.Core.Library.Database.ReportScripts;

public class s101_CreateMeetingReportsTables : SimpleScriptBase
{
    /// <summary>
    /// Uses the same Id number as s101_CreateStatsSchema; the two are registered with different
    /// DatabaseMigrations subclasses.
    /// </summary>
    public override int Id => 101;
	public override string Name => nameof(s101_CreateMeetingReportsTables);
	public override bool IsRepeatable => true;

	/// <summary>
	/// The unique index on meetingid is created before participants and invitees because PostgreSQL
	/// accepts a foreign key only when the referenced column has a unique constraint or index;
	/// moving the child tables above it would fail on a fresh database. The unique hash index
	/// rejects a second row with the same hash but allows any number of NULL hashes. The closing
	/// ALTER adds meetingtype to a calendarmeeting table that exists without it, since CREATE TABLE
	/// IF NOT EXISTS never alters an existing table.
	/// </summary>
	protected override string Script => @"CREATE TABLE IF NOT EXISTS synergyreports.calendarmeeting
(
    meetingid UUID,
    hash TEXT,
    fullpath TEXT,
    filename text,
    URI TEXT,
    URL TEXT,
    meetingTitle Text,
    subject TEXT,
    starttime TIMESTAMPTZ ,
    endtime TIMESTAMPTZ,
    location TEXT,
    isRecurring boolean,
    calendarOrigin integer,
    organizerDomain text,
    organizer_email text,
    organizer_lastname text,
    organizer_firstname text,
    isOrganizerExternal boolean,
    cleanGlobalObjectId text,
    recurringInstanceIndex text,
    appointmentSequenceNumber text,
    isprivate BOOLEAN,
    createddate timestamptz NOT NULL,
    modifieddate timestamptz NOT NULL,
    legacycreateddate timestamptz NOT NULL,
    legacymodifieddate timestamptz NOT NULL,
    meetingtype integer
    
);
CREATE UNIQUE INDEX IF NOT EXISTS calendarmeeting_meeting_idx ON synergyreports.calendarmeeting (meetingid);
CREATE UNIQUE INDEX IF NOT EXISTS calendarmeeting_hash_idx ON synergyreports.calendarmeeting (hash);
CREATE INDEX IF NOT EXISTS calendarmeeting_modifieddate_idx ON synergyreports.calendarmeeting (modifieddate);
CREATE INDEX IF NOT EXISTS calendarmeeting_starttime_idx ON synergyreports.calendarmeeting (starttime);

CREATE TABLE IF NOT EXISTS synergyreports.participants
(
    autoid bigserial PRIMARY KEY,
    calendarmeetingid UUID,
    resourceId text,
    displayName text,
    emailAddress text,
    startTime timestamptz,
    endtime timestamptz,
    roomsize integer,
    needsgateway BOOLEAN,
    gatewayid   TEXT,
    createddate timestamptz NOT NULL,
    modifieddate timestamptz NOT NULL,
    CONSTRAINT fk_calendarmeeting_participants FOREIGN KEY (calendarmeetingid) REFERENCES synergyreports.calendarmeeting(meetingid)
);

CREATE INDEX IF NOT EXISTS participants_calendarmeetingid_idx ON synergyreports.participants (calendarmeetingid);

--invitees/rooms
CREATE TABLE IF NOT EXISTS synergyreports.invitees
(
    autoid bigserial PRIMARY KEY,
    calendarmeetingid UUID,
    fullname text,
    email text,
    isorganizer boolean,
    isconfiguredroom boolean,
    createddate timestamptz NOT NULL,
    modifieddate timestamptz NOT NULL,
    CONSTRAINT fk_calendarmeeting_invitees FOREIGN KEY (calendarmeetingid) REFERENCES synergyreports.calendarmeeting(meetingid)
);

ALTER TABLE synergyreports.calendarmeeting ADD COLUMN IF NOT EXISTS meetingtype integer NULL;
CREATE INDEX IF NOT EXISTS invitees_calendarmeetingid_idx ON synergyreports.invitees (calendarmeetingid);";

    /// <summary>
    /// Only forwards bsd to the base; nothing in the script text depends on it.
    /// </summary>
    public s101_CreateMeetingReportsTables(BootstrapPersistentData bsd) : base(bsd)
    {
            
    }
}
