/*
 * Holds a repeatable SQL script for the main application database that creates the telvaro schema
 * if it is absent and creates or replaces ten PostgreSQL views in the telvaro and synergyjoin
 * schemas. The constructor copies the database name and user role out of the bootstrap data, and
 * the role is interpolated into Script, which grants it ALL on most of the views. The meeting,
 * participant, invitee, metadata and endpoint views flatten JSONB documents from
 * synergyjoin.legacydbstructure and, where used, its archive table. The two unbooking-status views
 * pair each meeting participant with unbook-room candidate flags and the newest sensor readings
 * for that calendar.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using Dapper;
using DorviLia.Core.Library;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts;
/// <summary>
/// The class supplies everything through the overrides below: a fixed Id, a Name, the target
/// database kind, a repeatable flag and the SQL text; nothing here runs the SQL itself. In the
/// script, viewemailaddressresource_v1 labels an invitee RESOURCE when the same meeting has a
/// participant whose EmailAddress matches it ignoring case, and EMAIL otherwise. The status views
/// use DISTINCT ON with ORDER BY calendarid, created DESC to keep one newest row per calendarid. In
/// viewunbookingstatus_v2 only analysis results and people counts from the last 24 hours count,
/// while hassensors still looks at any sensordata row.
/// </summary>
public class s1000_SetupTelvaRoAPI : SimpleScriptBase
{
    /// <summary>
    /// Captured from bsd.DatabaseMain.DatabaseName at construction. The field keeps that string, so
    /// later changes to the bootstrap object do not alter it.
    /// </summary>
    private readonly string DbName;
    /// <summary>
    /// Role name written unquoted into each GRANT ALL statement through {{Username}}, so the
    /// generated SQL only parses if the value is a valid role identifier exactly as stored.
    /// PostgreSQL folds unquoted identifiers to lower case, so a role created with upper-case
    /// letters in quotes would not be matched.
    /// </summary>
    private readonly string Username;
    /// <summary>
    /// base(bsd) runs before this body. The body then reads bsd.DatabaseMain, so a null bsd or a
    /// null DatabaseMain raises NullReferenceException here, unless the base constructor has
    /// already thrown.
    /// </summary>
    public s1000_SetupTelvaRoAPI(BootstrapPersistentData bsd) : base(bsd) 
    {
        DbName = bsd.DatabaseMain.DatabaseName;
        Username = bsd.DatabaseMain.DatabaseUserRole;
    }

    /// <summary>
    /// A fixed id of 1000, the same number carried in the class name and in Name. It comes from an
    /// expression-bodied getter, so every instance reports the same value.
    /// </summary>
    public override int Id => 1000;
    /// <summary>
    /// A string literal rather than nameof, so renaming the class does not change this value.
    /// </summary>
    public override string Name => "s1000_SetupTelvaRoAPI";
    /// <summary>
    /// The views read synergyjoin tables (legacydbstructure, legacydbstructurearchive,
    /// unbookroomcandidates, sensordata, analyzedsensordata, videosystemstatus) and synergyconfig
    /// tables. These must already exist in the main application database, because CREATE VIEW fails
    /// when a table or column it names is missing.
    /// </summary>
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    /// <summary>
    /// Rerunning works because every statement in Script tolerates objects that already exist:
    /// CREATE SCHEMA IF NOT EXISTS, CREATE OR REPLACE VIEW and GRANT. PostgreSQL only lets OR
    /// REPLACE keep the existing columns with the same names, order and types and add new ones at
    /// the end. Changing a view's columns therefore needs a DROP VIEW before its CREATE. That
    /// includes dropping the views that read viewcalendarmeetingresource_v1 before replacing it.
    /// </summary>
    public override bool IsRepeatable => true;

    /// <summary>
    /// A $$ raw interpolated string: only double-brace holes such as {{Username}} are filled in, so
    /// single-brace JSON path literals like '{meeting,starttime}' reach PostgreSQL unchanged.
    /// Statement order matters: viewcalendarmeetingresource_v1 is created before the views that
    /// read it. #&gt;&gt; returns text at a path, and each typed column casts that text. A missing
    /// key gives NULL, while a value the cast cannot parse makes queries on the view fail. Live
    /// rows come from legacydbstructure with isdeleted false and archived rows from
    /// legacydbstructurearchive with isdeleted true, both limited to location ''.
    /// </summary>
    protected override string Script => $$"""

        -- Create Views
        CREATE SCHEMA IF NOT EXISTS telvaro;

        -- Drop all the views first because CREATE OR REPLACE does not work when changing columns
        -- Join
        -- DROP VIEW IF EXISTS synergyjoin.viewunbookroom_v1;
        -- DROP VIEW IF EXISTS synergyjoin.viewunbookingstatus_v1;
        -- DROP VIEW IF EXISTS synergyjoin.viewunbookingstatus_v2;
        -- DROP VIEW IF EXISTS synergyjoin.viewcalendarmeetingmetadata_v1;
        -- DROP VIEW IF EXISTS synergyjoin.viewendpointstatus_v1;
        -- -- Core
        -- DROP VIEW IF EXISTS telvaro.viewemailaddressresource_v1;
        -- DROP VIEW IF EXISTS telvaro.viewcalendarmeetingresource_v1;
        -- DROP VIEW IF EXISTS telvaro.viewcalendarmeeting_v1;
        -- DROP VIEW IF EXISTS telvaro.viewsensordata_v1;
        -- DROP VIEW IF EXISTS telvaro.viewendpoints_v1;

        CREATE OR REPLACE VIEW telvaro.viewcalendarmeeting_v1 AS
        SELECT legacydbstructure.content #>> '{Id}'::text[] AS id,
            (legacydbstructure.content #>> '{meeting,CalendarOrigin}'::text[])::integer AS vendor,
            'N/A'::text AS virtualmeetingtype,
            (legacydbstructure.content #>> '{meeting,starttime}'::text[])::timestamptz AS starttime,
            (legacydbstructure.content #>> '{meeting,endtime}'::text[])::timestamptz AS endtime,
            legacydbstructure.created AS createdtimestamp,
            legacydbstructure.modified AS lastmodifiedtimestamp,
            legacydbstructure.content #>> '{meeting,invitebody}'::text[] AS body,
            legacydbstructure.content #>> '{meeting,subject}'::text[] AS subject,
            legacydbstructure.content #>> '{meeting,organizer_email}'::text[] AS organizeremail,
            ((legacydbstructure.content #>> '{meeting,organizer_firstname}'::text[]) || ' '::text) || (legacydbstructure.content #>> '{meeting,organizer_lastname}'::text[]) AS organizerfullname,
            false AS isdeleted,
            NULL::text AS calendarmeetingmetadataid,
            (legacydbstructure.content #>> '{meeting,IsRecurring}'::text[])::boolean AS isrecurring,
            'need to figure out this'::text AS recurringmeetingvariant,
            COALESCE(legacydbstructure.content #>> '{meeting,RecurringInfo,Id}'::text[], legacydbstructure.content #>> '{Id}'::text[]) AS recurringmeetinggroupid
        FROM synergyjoin.legacydbstructure
        WHERE legacydbstructure.location = ''::text
        UNION ALL
        SELECT legacydbstructurearchive.content #>> '{Id}'::text[] AS id,
            (legacydbstructurearchive.content #>> '{meeting,CalendarOrigin}'::text[])::integer AS vendor,
            'N/A'::text AS virtualmeetingtype,
            (legacydbstructurearchive.content #>> '{meeting,starttime}'::text[])::timestamptz AS starttime,
            (legacydbstructurearchive.content #>> '{meeting,endtime}'::text[])::timestamptz AS endtime,
            legacydbstructurearchive.created AS createdtimestamp,
            legacydbstructurearchive.modified AS lastmodifiedtimestamp,
            legacydbstructurearchive.content #>> '{meeting,invitebody}'::text[] AS body,
            legacydbstructurearchive.content #>> '{meeting,subject}'::text[] AS subject,
            legacydbstructurearchive.content #>> '{meeting,organizer_email}'::text[] AS organizeremail,
            ((legacydbstructurearchive.content #>> '{meeting,organizer_firstname}'::text[]) || ' '::text) || (legacydbstructurearchive.content #>> '{meeting,organizer_lastname}'::text[]) AS organizerfullname,
            true AS isdeleted,
            NULL::text AS calendarmeetingmetadataid,
            (legacydbstructurearchive.content #>> '{meeting,IsRecurring}'::text[])::boolean AS isrecurring,
            'need to figure out this'::text AS recurringmeetingvariant,
            COALESCE(legacydbstructurearchive.content #>> '{meeting,RecurringInfo,Id}'::text[], legacydbstructurearchive.content #>> '{Id}'::text[]) AS recurringmeetinggroupid
        FROM synergyjoin.legacydbstructurearchive
        WHERE legacydbstructurearchive.location = ''::text
        ORDER BY starttime;
        GRANT ALL ON table telvaro.viewcalendarmeeting_v1 TO {{Username}};

        CREATE OR REPLACE VIEW telvaro.viewcalendarmeetingresource_v1 AS
        SELECT legacydbstructure.content #>> '{Id}'::text[] AS calendarmeetingid,
            jsonb_array_elements(legacydbstructure.content #> '{participants}'::text[]) #>> '{EmailAddress}'::text[] AS resourceid,
            jsonb_array_elements(legacydbstructure.content #> '{participants}'::text[]) #>> '{DisplayName}'::text[] AS displayname,
            (legacydbstructure.content #>> '{meeting,starttime}'::text[])::timestamptz AS starttime,
            (legacydbstructure.content #>> '{meeting,endtime}'::text[])::timestamptz AS endtime,
            legacydbstructure.content #>> '{meeting,subject}'::text[] AS subject,
            'REQUIRED'::text AS resourcetype,
            false AS isdeleted,
            'BUSY'::text AS meetingstatus,
            legacydbstructure.created AS createdtimestamp,
            legacydbstructure.modified AS lastmodifiedtimestamp
        FROM synergyjoin.legacydbstructure,
            LATERAL jsonb_array_elements(legacydbstructure.content -> 'participants'::text) participants(value)
        WHERE legacydbstructure.location = ''::text
        GROUP BY legacydbstructure.fullpath
        UNION ALL
        SELECT legacydbstructurearchive.content #>> '{Id}'::text[] AS calendarmeetingid,
            jsonb_array_elements(legacydbstructurearchive.content #> '{participants}'::text[]) #>> '{EmailAddress}'::text[] AS resourceid,
            jsonb_array_elements(legacydbstructurearchive.content #> '{participants}'::text[]) #>> '{DisplayName}'::text[] AS displayname,
            (legacydbstructurearchive.content #>> '{meeting,starttime}'::text[])::timestamptz AS starttime,
            (legacydbstructurearchive.content #>> '{meeting,endtime}'::text[])::timestamptz AS endtime,
            legacydbstructurearchive.content #>> '{meeting,subject}'::text[] AS subject,
            'REQUIRED'::text AS resourcetype,
            true AS isdeleted,
            'BUSY'::text AS meetingstatus,
            legacydbstructurearchive.created AS createdtimestamp,
            legacydbstructurearchive.modified AS lastmodifiedtimestamp
        FROM synergyjoin.legacydbstructurearchive,
            LATERAL jsonb_array_elements(legacydbstructurearchive.content -> 'participants'::text) participants(value)
        WHERE legacydbstructurearchive.location = ''::text
        GROUP BY legacydbstructurearchive.fullpath
        ORDER BY starttime;
        GRANT ALL ON table telvaro.viewcalendarmeetingresource_v1 TO {{Username}};

        CREATE OR REPLACE VIEW telvaro.viewemailaddressresource_v1 AS
        SELECT sub.calendarmeetingid,
            sub.email,
            sub.resourcetype,
            CASE
                WHEN res.calendarmeetingid IS NULL THEN 'EMAIL'::text
                ELSE 'RESOURCE'::text
            END AS classification
        FROM ( SELECT legacydbstructure.content #>> '{Id}'::text[] AS calendarmeetingid,
                NULL::text AS fullname,
                jsonb_array_elements_text(legacydbstructure.content #> '{meeting,Invitees}'::text[]) AS email,
                'REQUIRED'::text AS resourcetype
                FROM synergyjoin.legacydbstructure,
                LATERAL jsonb_array_elements(legacydbstructure.content -> 'participants'::text) participants(value)
                WHERE legacydbstructure.location = ''::text
                GROUP BY legacydbstructure.fullpath
                ORDER BY (((legacydbstructure.content -> 'meeting'::text) ->> 'starttime'::text)::timestamp with time zone)) sub
            LEFT JOIN telvaro.viewcalendarmeetingresource_v1 res ON sub.calendarmeetingid = res.calendarmeetingid AND lower(sub.email) = lower(res.resourceid)
        UNION ALL
        SELECT sub.calendarmeetingid,
            sub.email,
            sub.resourcetype,
            CASE
                WHEN res.calendarmeetingid IS NULL THEN 'EMAIL'::text
                ELSE 'RESOURCE'::text
            END AS classification
        FROM ( SELECT legacydbstructurearchive.content #>> '{Id}'::text[] AS calendarmeetingid,
                NULL::text AS fullname,
                jsonb_array_elements_text(legacydbstructurearchive.content #> '{meeting,Invitees}'::text[]) AS email,
                'REQUIRED'::text AS resourcetype
                FROM synergyjoin.legacydbstructurearchive,
                LATERAL jsonb_array_elements(legacydbstructurearchive.content -> 'participants'::text) participants(value)
                WHERE legacydbstructurearchive.location = ''::text
                GROUP BY legacydbstructurearchive.fullpath
                ORDER BY (((legacydbstructurearchive.content -> 'meeting'::text) ->> 'starttime'::text)::timestamp with time zone)) sub
            LEFT JOIN telvaro.viewcalendarmeetingresource_v1 res ON sub.calendarmeetingid = res.calendarmeetingid AND lower(sub.email) = lower(res.resourceid);
        GRANT ALL ON table telvaro.viewemailaddressresource_v1 TO {{Username}};

        CREATE OR REPLACE VIEW synergyjoin.viewunbookingstatus_v1 AS
            SELECT
            mr.calendarmeetingid AS calendarmeetingid,
            mr.resourceid AS calendarid,
            sd.calendarid IS NOT NULL AS hassensors,
            COALESCE(urc.isunbookroomcandidate, false) AS iscandidateforunbooking,
            COALESCE(urc.isrejected, false) AS isrejected,
            COALESCE(urc.isunbooked, false) AS isunbooked,
            COALESCE(urc.isnoshow, false) AS isnoshow,
            urc.noshowtime,
            CASE WHEN asd.analyzeresult = 'emptyroomdetected' THEN true ELSE false END AS emptyroomcurrentlydetected,
            pc.value::int AS currentpeoplecount
            FROM telvaro.viewcalendarmeetingresource_v1 mr
            LEFT JOIN synergyjoin.unbookroomcandidates urc ON urc.calendarid = mr.resourceid AND urc.scheduledmeetingid = mr.calendarmeetingid
            LEFT JOIN (
                -- This gets the latest analyzeresult for each calendarid
                SELECT DISTINCT ON(calendarid)
                calendarid,
                analyzeresult
                FROM synergyjoin.analyzedsensordata
                ORDER BY calendarid, created DESC
            ) asd ON asd.calendarid = mr.resourceid
            LEFT JOIN (
                -- This gets the latest peoplecount for each calendarid
                SELECT DISTINCT ON(calendarid)
                calendarid,
                value
                FROM synergyjoin.sensordata
                WHERE sensortype = 'peoplecount'
                ORDER BY calendarid, created DESC
            ) pc ON pc.calendarid = mr.resourceid
            LEFT JOIN (
                -- This gets the latest sensordata for each calendar, just used for hassensors
                SELECT DISTINCT ON(calendarid)
                calendarid
                FROM synergyjoin.sensordata
                ORDER BY calendarid, created DESC
            ) sd on sd.calendarid = mr.resourceid;

        CREATE OR REPLACE VIEW synergyjoin.viewunbookingstatus_v2 AS
            SELECT
            mr.calendarmeetingid AS calendarmeetingid,
            mr.resourceid AS calendarid,
            sd.calendarid IS NOT NULL AS hassensors,
            COALESCE(urc.isunbookroomcandidate, false) AS iscandidateforunbooking,
            COALESCE(urc.isrejected, false) AS isrejected,
            COALESCE(urc.isunbooked, false) AS isunbooked,
            COALESCE(urc.isnoshow, false) AS isnoshow,
            urc.noshowtime,
            CASE WHEN asd.analyzeresult = 'emptyroomdetected' THEN true ELSE false END AS emptyroomcurrentlydetected,
            pc.value::int AS currentpeoplecount
            FROM
            (SELECT legacydbstructure.id AS calendarmeetingid,
                    unnest(participantemails) AS resourceid
            FROM synergyjoin.legacydbstructure
            WHERE legacydbstructure.location = ''::text
            GROUP BY legacydbstructure.fullpath) mr
            LEFT JOIN synergyjoin.unbookroomcandidates urc ON urc.calendarid = mr.resourceid AND urc.scheduledmeetingid = mr.calendarmeetingid
                LEFT JOIN (
                    -- This gets the latest analyzeresult for each calendarid
                    SELECT DISTINCT ON (calendarid)
                    calendarid,
                    analyzeresult
                    FROM synergyjoin.analyzedsensordata
                    WHERE age(now(), updated) < INTERVAL '24 hours'
                    ORDER BY calendarid, created DESC
                ) asd ON asd.calendarid = mr.resourceid
                LEFT JOIN (
                    -- This gets the latest peoplecount for each calendarid
                    SELECT DISTINCT ON (calendarid)
                    calendarid,
                    value
                    FROM synergyjoin.sensordata
                    WHERE sensortype = 'peoplecount'
                    AND sensortime > (now()- interval '24 hours')
                    ORDER BY calendarid, created DESC
                ) pc ON pc.calendarid = mr.resourceid
                LEFT JOIN (
                    -- This gets any sensordata for each calendar, just used for hassensors
                    SELECT DISTINCT ON (calendarid)
                    calendarid
                    FROM synergyjoin.sensordata
                ) sd ON sd.calendarid = mr.resourceid;

        --- views used by analyze
        CREATE OR REPLACE VIEW synergyjoin.viewunbookroom_v1 AS
        SELECT
            calendarid, scheduledmeetingid, isunbookroomcandidate, isunbookroomcandidatetime, isorganizernotified,
            organizernotifiedtime, rejecttime,
            rejecttoken, isrejected,
            isunbooked, unbookedtime,
            created, updated,
            rejectdeadline, isabortedbypresence, isabortedbypresencetime,
            isnoshow, noshowtime
        FROM synergyjoin.unbookroomcandidates;
        GRANT ALL ON table synergyjoin.viewunbookroom_v1 TO {{Username}};


        CREATE OR REPLACE VIEW synergyjoin.viewendpointstatus_v1 AS
        SELECT
            vs->>'URI' AS URI,
            regexp_replace(vs->>'ipAddress', 'https?://', '') AS ipaddress,
            starts_with(vs->>'ipAddress', 'https://') AS https,
            vs->>'serialNumber' AS serialnumber,
            CASE
                WHEN (vs->>'endpointType')::int = 0 THEN 'IX'
                WHEN (vs->>'endpointType')::int = 1 THEN 'TC'
                WHEN (vs->>'endpointType')::int = 3 THEN 'Polycom'
                WHEN (vs->>'endpointType')::int = 4 THEN 'CE'
                ELSE ''
            END AS endpointtypename,
            lastobtptime,
            lastobtpsuccessful
        FROM
        (
            (
                SELECT jsonb_array_elements(configset.value) as vs
                FROM synergyconfig.config c
                LEFT JOIN
                (
                    SELECT configid, value, s.configurationsetid FROM
                    synergyconfig.configurationsetdata d
                    JOIN synergyconfig.configurationset s ON s.configurationsetid = d.configurationsetid
                    WHERE published = true
                ) AS configset
                ON configset.configid = c.configid
                WHERE c.configid = 1066 -- 1066 = video systems
            ) v
            LEFT JOIN
            (
                SELECT videosystemid, lastobtptime, lastobtpsuccessful
                FROM synergyjoin.videosystemstatus
            ) vss
            ON vss.videosystemid = v.vs->>'uniqueId'
        );


        CREATE OR REPLACE VIEW telvaro.viewsensordata_v1 AS
        SELECT
            sensorid, sensortime,
            sensortype, value,
            calendarid, scheduledmeetingid,
            created
        FROM synergyjoin.sensordata;
        GRANT ALL ON table telvaro.viewsensordata_v1 TO {{Username}};

        CREATE OR REPLACE VIEW synergyjoin.viewcalendarmeetingmetadata_v1 AS
        SELECT legacydbstructure.content #>> '{Id}'::text[] AS calendarmeetingid,
            (legacydbstructure.content #>> '{URI}'::text[])::text AS uri,
            (legacydbstructure.content #>> '{VMRURI}'::text[])::text AS vmruri
        FROM synergyjoin.legacydbstructure
        WHERE legacydbstructure.location = ''::text
        UNION ALL
        SELECT legacydbstructurearchive.content #>> '{Id}'::text[] AS calendarmeetingid,
            (legacydbstructurearchive.content #>> '{URI}'::text[])::text AS uri,
            (legacydbstructurearchive.content #>> '{VMRURI}'::text[])::text AS vmruri
        FROM synergyjoin.legacydbstructurearchive
        WHERE legacydbstructurearchive.location = ''::text
        ORDER BY 1;
        GRANT ALL ON table synergyjoin.viewcalendarmeetingmetadata_v1 TO {{Username}};

        --- creating view based on config dump
        CREATE OR REPLACE VIEW telvaro.viewendpoints_v1 AS
        SELECT
            (a.li#>>'{ExchangeAlias}')::TEXT as CoreResourceId,
            MD5((a.li#>>'{ExchangeAlias}')::TEXT) as Id,
            (a.li#>>'{Protocol}')::TEXT as Protocol,
            (a.li#>>'{obtp}')::BOOLEAN as OBTP,
            (a.li#>>'{TMSId}')::INTEGER as TMSId,
            (a.li#>>'{EndpointType}')::INTEGER as EndpointType,
            CASE WHEN (a.li#>>'{EndpointType}')::INTEGER=0 THEN 'IX' WHEN (a.li#>>'{EndpointType}')::INTEGER=1 THEN 'C_series' WHEN (a.li#>>'{EndpointType}')::INTEGER=2 THEN 'NotSet' WHEN (a.li#>>'{EndpointType}')::INTEGER=3 THEN 'PLCM' END as EndpointTypeName,
            (a.li#>>'{https}')::BOOLEAN as HTTPS,
            (a.li#>>'{polycom}')::BOOLEAN as Polycom,
            (a.li#>>'{Location}')::TEXT as Location,
            (a.li#>>'{vmrPoolId}')::TEXT as VmrPoolId,
            (a.li#>>'{DialOutURI}')::TEXT as DialOutURI,
            COALESCE((a.li#>>'{ExchangeName}')::TEXT, (a.li#>>'{ExchangeAlias}')::TEXT) as Name,
            (a.li#>>'{SerialNumber}')::TEXT as SerialNumber,
            (a.li#>>'{ExchangeAlias}')::TEXT as Alias,
            (a.li#>>'{SoftwareType}')::TEXT as SoftwareType,
            (a.li#>>'{deleteSubject}')::BOOLEAN as DeleteSubject,
            (a.li#>>'{SystemPassword}')::TEXT as SystemPassword,
            (a.li#>>'{SystemUsername}')::TEXT as SystemUsername,
            (a.li#>>'{SystemIPAddress}')::TEXT as SystemIPAddress,
            (a.li#>>'{ExchangeTestedOK}')::BOOLEAN as ExchangeTestedOK,
            (a.li#>>'{lastConnectionState}')::BOOLEAN as LastConnectionState,
            (a.li#>>'{EWSEmulationPassword}')::TEXT as EWSEmulationPassword,
            (a.li#>>'{UseRoomSeriesAsSensor}')::BOOLEAN as UseRoomSeriesAsSensor,
            (a.li#>>'{addOrganizerToSubject}')::BOOLEAN as AddOrganizerToSubject,
            (a.li#>>'{isIVRresourcesAccount}')::BOOLEAN as IsIVRresourcesAccount,
            (a.li#>>'{ErrorMessageSentToAdmin}')::BOOLEAN as ErrorMessageSentToAdmin,
            (a.li#>>'{isRecordingResourcesAccount}')::BOOLEAN as IsRecordingResourcesAccount,
            (a.li#>>'{isOneTimeVMRresourcesAccount}')::BOOLEAN as IsOneTimeVMRresourcesAccount,
            (a.li#>>'{SensorIds}')::TEXT as SensorIds
        FROM
        (
            SELECT jsonb_array_elements(content#>'{endpoints}') AS li
            FROM synergyjoin.legacydbstructure
            WHERE location = 'config'
        ) a
        ORDER BY 13;
        GRANT ALL ON table telvaro.viewendpoints_v1 TO {{Username}};

""";
}
