/*
 * Holds the process-wide set of materialized view definitions as public static fields, which stay
 * null until Init fills them in one pass. Init builds two kinds of entries. Some view names get an
 * old query, a new weekly-refreshed query and a bundled view, all under the same name, from query
 * text produced by helpers such as ParticipantCalldataView. Others are single views whose SQL is
 * written inline here. After each definition it attaches index column lists, and it links a
 * placeholder in the participant call data queries to the Describers definition, so Describers has
 * to be built before them. A lock and the IsInited flag make repeated Init calls return without
 * rebuilding.
 */
using DorviLia.Appliance.Core.Library.Config;
using static DorviLia.Bifrost.ViewManager.SQLMatViewObject;
using static DorviLia.Bifrost.ViewManager.SQLQueryConst;

namespace DorviLia.Bifrost.ViewManager
{
    /// <summary>
    /// Global area for static SQL materialized view definitions
    /// </summary>
    public static class SQLMatViewStaticRuntimeObjects
    {
        #region Constants

        /// <summary>
        /// Refresh interval of one week in seconds
        /// </summary>
        public static int RefreshEveryWeekSec = 604800;

        /// <summary>
        /// Constant for configuration of how often SQL materialized view object can be refreshed
        /// </summary>
        public static int DefaultRefreshIntervalSec = 300;

        #endregion

        #region Context

        /// <summary>
        /// Guards only the check-and-set of IsInited; the construction in Init runs after the lock
        /// is released.
        /// </summary>
        private static object InitLock = new object();

        /// <summary>
        /// Set to true by the first Init call before any definition is built. It is public and
        /// writable, so resetting it to false lets a later Init call build and reassign every
        /// field.
        /// </summary>
        public static bool IsInited = false;

        #endregion
        #region Old Representations

        /// <summary>
        /// For "mv_allcallgraphs" the Old entry comes from CreateOldQuery without a refresh
        /// interval, the New entry from CreateNewQuery with RefreshEveryWeekSec, and the plain
        /// field from CreateBundledView with only the name and schema.
        /// </summary>
        public static SQLMatViewObject ConferenceCalldataOld;

        public static SQLMatViewObject ConferenceCalldataNew;

        /// <summary>
        /// The bundled entry is built from the shared name alone, after its Old and New entries
        /// have been assigned.
        /// </summary>
        public static SQLMatViewObject ConferenceCalldata;

        /// <summary>
        /// Same Old/New/bundled pattern as the conference fields, under "mv_participantcalldata".
        /// </summary>
        public static SQLMatViewObject ParticipantCalldataOld;

        public static SQLMatViewObject ParticipantCalldataNew;

        public static SQLMatViewObject ParticipantCalldata;

        /// <summary>
        /// Built directly from inline SQL. It is also the replacement target for "%%T%%" in both
        /// participant call data queries.
        /// </summary>
        public static SQLMatViewObject Describers;

        /// <summary>
        /// The only definition refreshed on DefaultRefreshIntervalSec (300 seconds) instead of the
        /// weekly interval.
        /// </summary>
        public static SQLMatViewObject NetworkPeers;

        /// <summary>
        /// Built from inline SQL with a weekly interval. It maps numeric tag types to names and
        /// exposes coordinates.
        /// </summary>
        public static SQLMatViewObject Tags;

        /// <summary>
        /// Old/New/bundled triple under "mv_meetinggraphs".
        /// </summary>
        public static SQLMatViewObject MeetingGraphsOld;

        public static SQLMatViewObject MeetingGraphsNew;

        public static SQLMatViewObject MeetingGraphs;

        /// <summary>
        /// The only definition whose constructor gets an extra trailing argument,
        /// AdvancedConfigNameHelper.Analyze.MeetingRefreshMinutes.
        /// </summary>
        public static SQLMatViewObject CoreResources;

        #endregion

        #region New Representaton

        /// <summary>
        /// Old/New/bundled triple under "mv_meetingparticipants", indexed on id, meetingstartat,
        /// address and meetinggraphlink.
        /// </summary>
        public static SQLMatViewObject MeetingParticipantsOld;

        public static SQLMatViewObject MeetingParticipantsNew;

        public static SQLMatViewObject MeetingParticipants;
#endregion
        #region Old Representaton
        /// <summary>
        /// Old/New/bundled triple under "mv_attendeepeoplecounter", indexed on sensordataid and
        /// presencestartat.
        /// </summary>
        public static SQLMatViewObject MeetingParticipantsPeopleCounterOld;

        public static SQLMatViewObject MeetingParticipantsPeopleCounterNew;
        
        public static SQLMatViewObject MeetingParticipantsPeopleCounter;

        /// <summary>
        /// View of Attendees sensor data with indexes
        /// </summary>
        public static SQLMatViewObject MeetingParticipantsSensorDataOld;

        /// <summary>
        /// View of Attendees sensor data with indexes
        /// </summary>
        public static SQLMatViewObject MeetingParticipantsSensorDataNew;

        /// <summary>
        /// View of Attendees sensor data with indexes
        /// </summary> 
        public static SQLMatViewObject MeetingParticipantsSensorData;

        /// <summary>
        /// View of Geographical Travel Report data with indexes 
        /// </summary> 
        public static SQLMatViewObject GeoTravelReport;
        #endregion

        #region Unbook API
        /// <summary>
        /// View to get the CalendarMeeting information for Unbook API
        /// </summary>
        public static SQLMatViewObject UnbookStatus;
        #endregion

        #region Init Functions

        /// <summary>
        /// Builds every definition in a fixed order and assigns each to its field. The first call
        /// does the work and any later call returns at once. Callers must run it before reading any
        /// of these fields, because they are null until then.
        /// </summary>
        public static void Init()
        {
            lock (InitLock)
            {
                // A repeat call leaves through here without touching any field, so definitions
                // built by the first call are never replaced.
                if (IsInited)
                    return;

                // The flag is set before construction, so the early return above also applies
                // while the first call is still building.
                IsInited = true;
            }

            // The same name goes to all three factory calls of a triple. Reassigning this variable
            // starts the next triple, so its three calls must stay together.
            string name = "mv_attendeepeoplecounter";
            // The old query takes no refresh interval, unlike the new query built three lines
            // below.
            MeetingParticipantsPeopleCounterOld = SQLMatViewObject.CreateOldQuery(name, AttendeesPeopleCounters(QueryType.OLD), "synergypitbull");
            // The same index list is added to the Old and New entries. A change to one list should
            // be mirrored in the other so both queries carry the same indexes.
            MeetingParticipantsPeopleCounterOld.AddIndex(true, null, "sensordataid");
            MeetingParticipantsPeopleCounterOld.AddIndex(false, null, "presencestartat");
            // RefreshEveryWeekSec is 604800, which is 7 × 24 × 3600 seconds. Its value is copied
            // at this call, so changing the field after Init does not alter definitions already
            // built.
            MeetingParticipantsPeopleCounterNew = SQLMatViewObject.CreateNewQuery(name, AttendeesPeopleCounters(QueryType.NEW), RefreshEveryWeekSec, "synergypitbull");
            MeetingParticipantsPeopleCounterNew.AddIndex(true, null, "sensordataid");
            MeetingParticipantsPeopleCounterNew.AddIndex(false, null, "presencestartat");
            // The bundled view is created last, after both queries of the triple exist.
            MeetingParticipantsPeopleCounter = SQLMatViewObject.CreateBundledView(name, "synergypitbull");

            // Second triple, for attendee sensor data, with the same index columns as the people
            // counter triple.
            name = "mv_attendeepeoplesensors";
            MeetingParticipantsSensorDataOld = SQLMatViewObject.CreateOldQuery(name, AttendeesAllSensorData(QueryType.OLD), "synergypitbull");
            MeetingParticipantsSensorDataOld.AddIndex(true, null, "sensordataid");
            MeetingParticipantsSensorDataOld.AddIndex(false, null, "presencestartat");
            MeetingParticipantsSensorDataNew = SQLMatViewObject.CreateNewQuery(name, AttendeesAllSensorData(QueryType.NEW), RefreshEveryWeekSec, "synergypitbull");
            MeetingParticipantsSensorDataNew.AddIndex(true, null, "sensordataid");
            MeetingParticipantsSensorDataNew.AddIndex(false, null, "presencestartat");
            MeetingParticipantsSensorData = SQLMatViewObject.CreateBundledView(name, "synergypitbull");

            // Each #>> '{Attributes,Data,x}' reads the text at that JSON path of the row's data
            // and yields NULL when the key is absent. Rows are limited by path and by the
            // networkpeercdrsource class, and ORDER BY 1 sorts by the id column.
            NetworkPeers = new SQLMatViewObject(
                "mv_networkpeers",
                DefaultRefreshIntervalSec,
@"
            SELECT
                a.skynetlink AS id,
                (a.data #>> '{Attributes,Data,networkpeerid}') AS networkpeerid,
                (a.data #>> '{Attributes,Data,lastseensourceip}') AS lastseensourceip,
                (a.data #>> '{Attributes,Data,name}') AS name,
                (a.data #>> '{Attributes,Data,networkpeernetworkpeerapitargetskynetlink}') AS networkpeernetworkpeerapitargetskynetlink,
                '' as vendor_brand
            FROM synergypitbull.base a

            WHERE (a.localpathltree ~ 'helheimglobals') AND (a.classesarray @> ARRAY['networkpeercdrsource'])
            ORDER BY 1;
            ",
                schedule: SQLMatViewObject.StaticSchedule.IntervalBased,
                isActive: true,
                schemaName: "synergypitbull");
            // The id index is flagged true, the same flag every definition here puts on its key
            // column.
            NetworkPeers.AddIndex(true, null, "id");

            // Each describer row is left-joined to a megadescriber. It uses megadescriberlink when
            // that key is present and otherwise its own skynetlink. For example, a describer with
            // no megadescriberlink and skynetlink X joins the megadescriber whose id is X, or gets
            // NULL master columns if none exists. The alltags column appends country, location,
            // department and client to the custom tags, so a missing value becomes a NULL array
            // element.
            Describers = new SQLMatViewObject("mv_describers", RefreshEveryWeekSec,
@"
            SELECT
                a.skynetlink AS id,
                (a.data #>> '{Attributes,Data,uri}') AS uri,
                b.uri as masteruri,
                b.name,
                b.alltags,
                b.client,
                b.country,
                b.department,
                b.location,
                b.customtags,
                (a.data #>> '{Attributes,Data,modifiedtimestamp,$date}')::timestamptz AS modifiedtimestamp
            FROM synergypitbull.base a
            LEFT JOIN
            (
                select
                    skynetlink AS id,
                    (data #>> '{Attributes,Data,uri}') AS uri,
                    (data #>> '{Attributes,Data,name}') AS name,
                    ARRAY(select jsonb_array_elements_text(data #> '{Attributes,Data,customtags,Data}')) as customtags,
                    ARRAY(select jsonb_array_elements_text(data #> '{Attributes,Data,customtags,Data}'))
                    ||  ARRAY[data #>> '{Attributes,Data,country}']
                    ||  ARRAY[data #>> '{Attributes,Data,location}']
                    ||  ARRAY[data #>> '{Attributes,Data,department}']
                    ||  ARRAY[data #>> '{Attributes,Data,client}'] AS alltags,
                    (data #>> '{Attributes,Data,client}') AS client,
                    (data #>> '{Attributes,Data,country}') AS country,
                    (data #>> '{Attributes,Data,department}') AS department,
                    (data #>> '{Attributes,Data,location}') AS location,
                    (data #>> '{Attributes,Data,modifiedtimestamp,$date}')::timestamptz AS modifiedtimestamp
                FROM synergypitbull.base WHERE (localpathltree ~ 'megadescribers') AND (classesarray @> ARRAY['megadescriber'])
            ) b ON (COALESCE(a.data #>> '{Attributes,Data,megadescriberlink}', a.skynetlink) = b.id )
            WHERE (a.localpathltree ~ 'megadescribers') AND (a.classesarray @> ARRAY['describer'])
            ORDER BY 1;
            ",
                schedule: SQLMatViewObject.StaticSchedule.IntervalBased,
                isActive: true,
                schemaName: "synergypitbull");

            // Indexes id, flagged true, and uri, which is the describer's own uri and not the
            // joined masteruri.
            Describers.AddIndex(true, null, "id");
            Describers.AddIndex(false, null, "uri");

            // Participant call data triple. Both its queries get five identical indexes, one of
            // them covering the three columns uri, connectedat and durationseconds.
            name = "mv_participantcalldata";
            ParticipantCalldataOld = SQLMatViewObject.CreateOldQuery(name, ParticipantCalldataView(QueryType.OLD), "synergypitbull");
            ParticipantCalldataOld.AddIndex(true, null, "id");
            ParticipantCalldataOld.AddIndex(false, null, "uri");
            ParticipantCalldataOld.AddIndex(false, null, "uri,connectedat,durationseconds");
            ParticipantCalldataOld.AddIndex(false, null, "connectedat");
            ParticipantCalldataOld.AddIndex(false, null, "durationseconds");
            // Links the "%%T%%" placeholder to the Describers definition. Describers is assigned
            // above, so it is already non-null when passed here and at the matching call on the
            // New entry.
            ParticipantCalldataOld.AddReplacement("%%T%%", Describers);
            ParticipantCalldataNew = SQLMatViewObject.CreateNewQuery(name, ParticipantCalldataView(QueryType.NEW), RefreshEveryWeekSec, "synergypitbull");
            ParticipantCalldataNew.AddIndex(true, null, "id");
            ParticipantCalldataNew.AddIndex(false, null, "uri");
            ParticipantCalldataNew.AddIndex(false, null, "uri,connectedat,durationseconds");
            ParticipantCalldataNew.AddIndex(false, null, "connectedat");
            ParticipantCalldataNew.AddIndex(false, null, "durationseconds");
            ParticipantCalldataNew.AddReplacement("%%T%%", Describers);
            ParticipantCalldata = SQLMatViewObject.CreateBundledView(name, "synergypitbull");

            // Conference call data triple, indexed on id, connectedat and skynetlink in both its
            // Old and New entries.
            name = "mv_allcallgraphs";
            ConferenceCalldataOld = SQLMatViewObject.CreateOldQuery(name, ConferenceCalldataView(QueryType.OLD), "synergypitbull");
            ConferenceCalldataOld.AddIndex(true, null, "id");
            ConferenceCalldataOld.AddIndex(false, null, "connectedat");
            ConferenceCalldataOld.AddIndex(false, null, "skynetlink");
            ConferenceCalldataNew = SQLMatViewObject.CreateNewQuery(name, ConferenceCalldataView(QueryType.NEW), RefreshEveryWeekSec, "synergypitbull");
            ConferenceCalldataNew.AddIndex(true, null, "id");
            ConferenceCalldataNew.AddIndex(false, null, "connectedat");
            ConferenceCalldataNew.AddIndex(false, null, "skynetlink");
            ConferenceCalldata = SQLMatViewObject.CreateBundledView(name, "synergypitbull");

            // tagtypename is NULL for any type outside 0 to 5. The value '__NOT_SET__' becomes
            // NULL before the cast to double, and COALESCE with one argument returns it unchanged.
            // haslocation only tests whether the latitude key exists. A tag whose latitude is
            // '__NOT_SET__' therefore gets lat NULL but haslocation TRUE. Rows are ordered newest
            // modifiedat first.
            Tags = new SQLMatViewObject(
                "mv_tags",
                RefreshEveryWeekSec,
@"
            SELECT
                skynetlink as id,
                id as originalname,
                (data#>>'{Attributes,Data,namelowercase}')::text as name,
                (data#>>'{Attributes,Data,type}')::int4 as tagtypeid,
                (
                    CASE
                        WHEN (data#>>'{Attributes,Data,type}')::int4 = 0 THEN 'custom'
                        WHEN (data#>>'{Attributes,Data,type}')::int4 = 1 THEN 'country'
                        WHEN (data#>>'{Attributes,Data,type}')::int4 = 2 THEN 'location'
                        WHEN (data#>>'{Attributes,Data,type}')::int4 = 3 THEN 'department'
                        WHEN (data#>>'{Attributes,Data,type}')::int4 = 4 THEN 'client'
                        WHEN (data#>>'{Attributes,Data,type}')::int4 = 5 THEN 'vendorplatform'
                    END
                ) as tagtypename,
                NULLIF(COALESCE(data#>>'{Attributes,Data,latitude}'), '__NOT_SET__')::DOUBLE PRECISION AS lat,
                NULLIF(COALESCE(data#>>'{Attributes,Data,longitude}'), '__NOT_SET__')::DOUBLE PRECISION AS long,
                (CASE   WHEN data#>>'{Attributes,Data,latitude}' is null THEN FALSE::boolean
                WHEN data#>>'{Attributes,Data,latitude}' is not null THEN TRUE::boolean
                END) as haslocation
            FROM synergypitbull.base
            WHERE classesarray @> array['tagdefinition']
            ORDER BY modifiedat DESC;
        ",
                schedule: SQLMatViewObject.StaticSchedule.IntervalBased,
                isActive: true,
                schemaName: "synergypitbull");
            // Indexes the key id, flagged true, and the lowercase tag name.
            Tags.AddIndex(true, null, "id");
            Tags.AddIndex(false, null, "name");

            // Meeting graphs triple, indexed on id, corecalendarmeetingid, minstartat and
            // meetinggraphid in both its Old and New entries.
            name = "mv_meetinggraphs";
            MeetingGraphsOld = SQLMatViewObject.CreateOldQuery(name, MeetingGraphsView(QueryType.OLD), "synergypitbull");
            MeetingGraphsOld.AddIndex(true, null, "id");
            MeetingGraphsOld.AddIndex(false, null, "corecalendarmeetingid");
            MeetingGraphsOld.AddIndex(false, null, "minstartat");
            MeetingGraphsOld.AddIndex(false, null, "meetinggraphid");
            MeetingGraphsNew = SQLMatViewObject.CreateNewQuery(name, MeetingGraphsView(QueryType.NEW), RefreshEveryWeekSec, "synergypitbull");
            MeetingGraphsNew.AddIndex(true, null, "id");
            MeetingGraphsNew.AddIndex(false, null, "corecalendarmeetingid");
            MeetingGraphsNew.AddIndex(false, null, "minstartat");
            MeetingGraphsNew.AddIndex(false, null, "meetinggraphid");
            MeetingGraphs = SQLMatViewObject.CreateBundledView(name, "synergypitbull");

            // Meeting participants triple. Its index lists match between the Old and New entries.
            name = "mv_meetingparticipants";
            MeetingParticipantsOld = SQLMatViewObject.CreateOldQuery(name, MeetingParticipantsView(QueryType.OLD), "synergypitbull");
            MeetingParticipantsOld.AddIndex(true, null, "id");
            MeetingParticipantsOld.AddIndex(false, null, "meetingstartat");
            MeetingParticipantsOld.AddIndex(false, null, "address");
            MeetingParticipantsOld.AddIndex(false, null, "meetinggraphlink");
            MeetingParticipantsNew = SQLMatViewObject.CreateNewQuery(name, MeetingParticipantsView(QueryType.NEW), RefreshEveryWeekSec, "synergypitbull");
            MeetingParticipantsNew.AddIndex(true, null, "id");
            MeetingParticipantsNew.AddIndex(false, null, "meetingstartat");
            MeetingParticipantsNew.AddIndex(false, null, "address");
            MeetingParticipantsNew.AddIndex(false, null, "meetinggraphlink");
            MeetingParticipants = SQLMatViewObject.CreateBundledView(name, "synergypitbull");

            // Reads from the meetinggraphindexs table rather than base. It uses an exact path
            // match on 'resources.endpoints', where the other inline views use ~. The
            // attachedsensors JSON array is expanded into a text array.
            CoreResources = new SQLMatViewObject(
                "mv_coreresources",
                RefreshEveryWeekSec,
                @"
            SELECT
                id as id,
                skynetlink as skynetlink,
                (a.data#>>'{Attributes,Data,name}')::text as name,
                (a.data#>>'{Attributes,Data,alias}')::text as alias,
                (a.data#>>'{Attributes,Data,isobtp}')::boolean as isobtp,
                (a.data#>>'{Attributes,Data,address}')::text as address,
                (a.data#>>'{Attributes,Data,protocol}')::text as protocol,
                (a.data#>>'{Attributes,Data,coreresourceid}')::text as coreresourceid,
                (a.data#>>'{Attributes,Data,endpointtypename}')::text as endpointtypename,
                (a.data#>>'{Attributes,Data,isresourceaccount}')::boolean as isresourceaccount,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,attachedsensors,Data}')) as attachedsensors

            FROM synergypitbull.meetinggraphindexs a
            WHERE a.localpathltree = 'resources.endpoints'
            ORDER BY 1;",
                schedule: SQLMatViewObject.StaticSchedule.IntervalBased,
                isActive: true,
                schemaName: "synergypitbull",
                AdvancedConfigNameHelper.Analyze.MeetingRefreshMinutes);
            // Keyed on the row id, with coreresourceid indexed as well.
            CoreResources.AddIndex(true, null, "id");
            CoreResources.AddIndex(false, null, "coreresourceid");

            // A row is kept only if its hub distance is above zero or it is a hub. A row with
            // distancehubkm 0 and ishub false is dropped. So is a row where both values are
            // missing, because both tests then yield NULL rather than true.
            GeoTravelReport = new SQLMatViewObject(
                "mv_geotravelreport",
                RefreshEveryWeekSec,
                @"
            SELECT
                (data#>>'{Attributes,Data,participantgraphlink}') as participantgraphlink,
                (data#>>'{Attributes,Data,callgraphlink}') as callgraphlink,
                (data#>>'{Attributes,Data,hublocationname}') as hublocationname,
                (data#>>'{Attributes,Data,hublocationcoordinates}') as hublocationcoordinates,
                (data#>>'{Attributes,Data,hublocationgeohash}') as hublocationgeohash,
                (data#>>'{Attributes,Data,locationname}') as locationname,
                (data#>>'{Attributes,Data,locationcoordinates}') as locationcoordinates,
                (data#>>'{Attributes,Data,locationgeohash}') as locationgeohash,
                (data#>>'{Attributes,Data,distancehubkm}')::DOUBLE PRECISION as distancehubkm,
                (data#>>'{Attributes,Data,ishub}')::BOOLEAN as ishub,
                (data#>>'{Attributes,Data,siterankincallgraph}')::INT4 as siterankincallgraph,
                (data#>>'{Attributes,Data,uniquesitesincallgraph}')::INT4 as uniquesitesincallgraph
            FROM synergypitbull.general
            WHERE localpathltree ~ 'reports.geodistance'
                AND (
                        (data#>>'{Attributes,Data,distancehubkm}')::DOUBLE PRECISION > 0
                        OR (data#>>'{Attributes,Data,ishub}')::BOOLEAN is TRUE
                    );
            ",
            schedule: SQLMatViewObject.StaticSchedule.IntervalBased,
            isActive: true,
            schemaName: "synergypitbull"
           );
            // participantgraphlink carries the key flag, so it is taken as the row key of this
            // view, which selects no id column.
            GeoTravelReport.AddIndex(true, null, "participantgraphlink");
            GeoTravelReport.AddIndex(false, null, "callgraphlink");

            // The only definition in the synergyjoin schema, reading an existing view there
            // instead of JSON data. Its literal interval of 30 seconds is the shortest here.
            UnbookStatus = new SQLMatViewObject(
               "mv_unbookstatus",
               30,
               @"
            SELECT calendarmeetingid
            ,calendarid
            ,hassensors
            ,iscandidateforunbooking
            ,isrejected
            ,isunbooked
            ,isnoshow
            ,noshowtime
            ,emptyroomcurrentlydetected
            ,currentpeoplecount
            FROM synergyjoin.viewunbookingstatus_v2;",
           schedule: SQLMatViewObject.StaticSchedule.IntervalBased,
            isActive: true,
            schemaName: "synergyjoin"
              );
            // The key index takes a comma-separated column list, the same form as the three-column
            // participant call data index, here covering calendarmeetingid and calendarid.
            UnbookStatus.AddIndex(true, null, "calendarmeetingid,calendarid");
        }

        #endregion
    }
}
