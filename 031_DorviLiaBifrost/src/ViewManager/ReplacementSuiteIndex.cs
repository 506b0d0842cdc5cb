/*
 * Holds PostgreSQL text for a set of reporting views, plus a small model that turns view
 * definitions into create, grant, index and refresh statements. ReplaceSuiteApi.Script joins
 * eleven CREATE OR REPLACE VIEW statements. Each one publishes a synergypitbull.*_view that passes
 * through every listed column of the matching mv_* relation. SQLCode keeps three self-contained
 * scripts that drop and rebuild materialized views from JSON documents in the calls and base
 * tables. SQLMatViewObject stores one view's name, schema, schedule, body query and indexes and
 * emits the SQL for it, with factories that name the _old, _new and combined variants.
 * SQLMatViewRuntimeObjects runs the static initializer and then hands each prepared object to an
 * SQLViewAdapter.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DorviLia.Bifrost.ViewManager;

/// <summary>
/// Every property below is a private expression-bodied getter, so each read builds its string
/// again. Each statement redefines a synergypitbull.*_view as a column-for-column copy of the mv_*
/// relation of the same name in that schema. PostgreSQL's CREATE OR REPLACE VIEW keeps existing
/// columns fixed in name, type and order and only lets new ones be appended, so edits to these
/// lists must keep the current order and add at the end.
/// </summary>
public static class ReplaceSuiteApi
{
    /// <summary>
    /// The closing quotes sit at column 0, so no indentation is stripped, and the first content
    /// line is blank; once Script concatenates the fragments, every statement therefore starts on a
    /// fresh line.
    /// </summary>
    static string allCallgraphsView =>
    """

    CREATE OR replace VIEW synergypitbull.allcallgraphs_view AS
    SELECT mv_allcallgraphs.id,
    mv_allcallgraphs.skynetlink,
    mv_allcallgraphs.ishosted,
    mv_allcallgraphs.connectedat,
    mv_allcallgraphs.disconnectedat,
    mv_allcallgraphs.durationseconds,
    mv_allcallgraphs.callnodes,
    mv_allcallgraphs.vendorplatforms,
    mv_allcallgraphs.uniqueparticipantcount,
    mv_allcallgraphs.accumulatedparticipantseconds
   FROM synergypitbull.mv_allcallgraphs;
  
""";

    /// <summary>
    /// Exposes people-counter statistics per meeting graph link; its column list matches the
    /// sensors view below name for name and in the same order.
    /// </summary>
    static string attendeePeoplecounter =>
    """

    CREATE OR replace VIEW synergypitbull.attendeepeoplecounter_view AS
    SELECT mv_attendeepeoplecounter.meetinggraphlink,
    mv_attendeepeoplecounter.sensordataid,
    mv_attendeepeoplecounter.recordmodifiedat,
    mv_attendeepeoplecounter.peoplecountavg,
    mv_attendeepeoplecounter.peoplecountmax,
    mv_attendeepeoplecounter.peoplecountmin,
    mv_attendeepeoplecounter.peoplecountaccumulated,
    mv_attendeepeoplecounter.peoplecountmode,
    mv_attendeepeoplecounter.peoplecountsamplecount,
    mv_attendeepeoplecounter.presencestartat,
    mv_attendeepeoplecounter.presenceendat,
    mv_attendeepeoplecounter.lastupdatedat,
    mv_attendeepeoplecounter.durationseconds,
    mv_attendeepeoplecounter.sensorids
   FROM synergypitbull.mv_attendeepeoplecounter;
  
""";

    /// <summary>
    /// Reads mv_attendeepeoplesensors, not the people-counter relation above, even though the
    /// columns are the same; the property name is kept as spelled because Script refers to it.
    /// </summary>
    static string atendeePeopleSensor =>
    """

  CREATE OR replace VIEW synergypitbull.attendeepeoplesensors_view
	AS SELECT mv_attendeepeoplesensors.meetinggraphlink,
    mv_attendeepeoplesensors.sensordataid,
    mv_attendeepeoplesensors.recordmodifiedat,
    mv_attendeepeoplesensors.peoplecountavg,
    mv_attendeepeoplesensors.peoplecountmax,
    mv_attendeepeoplesensors.peoplecountmin,
    mv_attendeepeoplesensors.peoplecountaccumulated,
    mv_attendeepeoplesensors.peoplecountmode,
    mv_attendeepeoplesensors.peoplecountsamplecount,
    mv_attendeepeoplesensors.presencestartat,
    mv_attendeepeoplesensors.presenceendat,
    mv_attendeepeoplesensors.lastupdatedat,
    mv_attendeepeoplesensors.durationseconds,
    mv_attendeepeoplesensors.sensorids
   FROM synergypitbull.mv_attendeepeoplesensors;
  
""";

    /// <summary>
    /// No filtering or renaming happens here, so any derivation of these resource columns lives in
    /// mv_coreresources.
    /// </summary>
    static string coreResources =>
        """

  CREATE OR replace VIEW synergypitbull.coreresources_view
	AS SELECT mv_coreresources.id,
    mv_coreresources.skynetlink,
    mv_coreresources.name,
    mv_coreresources.alias,
    mv_coreresources.isobtp,
    mv_coreresources.address,
    mv_coreresources.protocol,
    mv_coreresources.coreresourceid,
    mv_coreresources.endpointtypename,
    mv_coreresources.isresourceaccount,
    mv_coreresources.attachedsensors
   FROM synergypitbull.mv_coreresources;
  
""";
    /// <summary>
    /// Passes describer rows, including uri, masteruri and the tag columns, through unchanged from
    /// mv_describers.
    /// </summary>
    static string describers =>
        """

  CREATE OR replace VIEW synergypitbull.describers_view
	  AS SELECT mv_describers.id,
      mv_describers.uri,
      mv_describers.masteruri,
      mv_describers.name,
      mv_describers.alltags,
      mv_describers.client,
      mv_describers.country,
      mv_describers.department,
      mv_describers.location,
      mv_describers.customtags,
      mv_describers.modifiedtimestamp
     FROM synergypitbull.mv_describers;

""";

    /// <summary>
    /// Publishes per-participant location rows with hub distance and per-call-graph site ranking
    /// exactly as stored in mv_meetinggraphs' sibling relation mv_geotravelreport.
    /// </summary>
    static string geotravelReport =>
    """

CREATE OR replace VIEW synergypitbull.geotravelreport_view
AS SELECT mv_geotravelreport.participantgraphlink,
    mv_geotravelreport.callgraphlink,
    mv_geotravelreport.hublocationname,
    mv_geotravelreport.hublocationcoordinates,
    mv_geotravelreport.hublocationgeohash,
    mv_geotravelreport.locationname,
    mv_geotravelreport.locationcoordinates,
    mv_geotravelreport.locationgeohash,
    mv_geotravelreport.distancehubkm,
    mv_geotravelreport.ishub,
    mv_geotravelreport.siterankincallgraph,
    mv_geotravelreport.uniquesitesincallgraph
   FROM synergypitbull.mv_geotravelreport;
  
""";

    /// <summary>
    /// The widest pass-through in this set: all min, max and effective time bounds of a meeting
    /// graph are selected as stored, with no recomputation.
    /// </summary>
    static string meetingGraphs =>
    """

    CREATE OR replace VIEW synergypitbull.meetinggraphs_view
    AS SELECT mv_meetinggraphs.id,
        mv_meetinggraphs.skynetlink,
        mv_meetinggraphs.meetinggraphid,
        mv_meetinggraphs.corecalendarmeetingid,
        mv_meetinggraphs.recurringmeetinggroupid,
        mv_meetinggraphs.basicmeetingtype,
        mv_meetinggraphs.basicmeetingtypematchingcategory,
        mv_meetinggraphs.organizername,
        mv_meetinggraphs.organizeremail,
        mv_meetinggraphs.isorganizerexternal,
        mv_meetinggraphs.bookedattendees,
        mv_meetinggraphs.matchedattendees,
        mv_meetinggraphs.subject,
        mv_meetinggraphs.minstartat,
        mv_meetinggraphs.maxendat,
        mv_meetinggraphs.mincallstartat,
        mv_meetinggraphs.maxcallendat,
        mv_meetinggraphs.minfirstseenat,
        mv_meetinggraphs.maxlastseenat,
        mv_meetinggraphs.minpresencestartat,
        mv_meetinggraphs.maxpresenceendat,
        mv_meetinggraphs.minunbookstartat,
        mv_meetinggraphs.maxunbookendat,
        mv_meetinggraphs.effectivestartat,
        mv_meetinggraphs.effectiveendat,
        mv_meetinggraphs.founduris,
        mv_meetinggraphs.foundmeetingaddresses,
        mv_meetinggraphs.callgraphlinks,
        mv_meetinggraphs.meetingduration
       FROM synergypitbull.mv_meetinggraphs;

""";

    /// <summary>
    /// Column names are copied exactly, including organizernotifedat, so consumers must use that
    /// spelling; changing it would be a column rename, which CREATE OR REPLACE VIEW rejects.
    /// </summary>
    static string meetingParticipants =>
    """

CREATE OR replace VIEW synergypitbull.meetingparticipants_view
AS SELECT mv_meetingparticipants.id,
    mv_meetingparticipants.skynetlink,
    mv_meetingparticipants.coreresourceid,
    mv_meetingparticipants.name,
    mv_meetingparticipants.isbooked,
    mv_meetingparticipants.address,
    mv_meetingparticipants.callstartat,
    mv_meetingparticipants.callendat,
    mv_meetingparticipants.firstseenat,
    mv_meetingparticipants.lastseenat,
    mv_meetingparticipants.isrecurring,
    mv_meetingparticipants.iscallmatched,
    mv_meetingparticipants.meetingstartat,
    mv_meetingparticipants.meetingendat,
    mv_meetingparticipants.presencestartat,
    mv_meetingparticipants.presenceendat,
    mv_meetingparticipants.issensormatched,
    mv_meetingparticipants.meetingduration,
    mv_meetingparticipants.matchingquality,
    mv_meetingparticipants.meetinggraphlink,
    mv_meetingparticipants.sensordataresourcelink,
    mv_meetingparticipants.participantgraphlinks,
    mv_meetingparticipants.foundtypes,
    mv_meetingparticipants.roomsize,
    mv_meetingparticipants.isnoshow,
    mv_meetingparticipants.noshowat,
    mv_meetingparticipants.isrejected,
    mv_meetingparticipants.rejectedat,
    mv_meetingparticipants.isunbooked,
    mv_meetingparticipants.unbookedat,
    mv_meetingparticipants.isorganizernotified,
    mv_meetingparticipants.organizernotifedat,
    mv_meetingparticipants.isabortedbypresence,
    mv_meetingparticipants.abortedbypresenceat,
    mv_meetingparticipants.iscandidateforrelease,
    mv_meetingparticipants.candidateforreleaseat
   FROM synergypitbull.mv_meetingparticipants;


""";
    /// <summary>
    /// vendor_brand is the only underscore-named column in these views; SQLCode.three fills a
    /// column of that name with an empty string in its own networkpeers view.
    /// </summary>
    static string networkPeers =>
    """

    CREATE OR replace VIEW synergypitbull.networkpeers_view
    AS SELECT mv_networkpeers.id,
        mv_networkpeers.networkpeerid,
        mv_networkpeers.lastseensourceip,
        mv_networkpeers.name,
        mv_networkpeers.networkpeernetworkpeerapitargetskynetlink,
        mv_networkpeers.vendor_brand
       FROM synergypitbull.mv_networkpeers;

    
""";
    /// <summary>
    /// Column order here differs from the participantcalldata built in SQLCode.one (connectedat
    /// first, no hour or data columns); this list alone defines what the view exposes.
    /// </summary>
    static string participantCalldata =>
    """

    CREATE OR replace VIEW synergypitbull.participantcalldata_view
    AS SELECT mv_participantcalldata.connectedat,
        mv_participantcalldata.disconnectedat,
        mv_participantcalldata.modifiedat,
        mv_participantcalldata.quarter,
        mv_participantcalldata.week,
        mv_participantcalldata.weekdayisoindex,
        mv_participantcalldata.weekdayindex,
        mv_participantcalldata.weekday,
        mv_participantcalldata.id,
        mv_participantcalldata.uri,
        mv_participantcalldata.originaluri,
        mv_participantcalldata.durationseconds,
        mv_participantcalldata.effectivedurationseconds,
        mv_participantcalldata.ishost,
        mv_participantcalldata.callgraphlink,
        mv_participantcalldata.primarytargeturi,
        mv_participantcalldata.callrecordlink,
        mv_participantcalldata.videorxpkgloss,
        mv_participantcalldata.videotxpkgloss,
        mv_participantcalldata.audiorxpkgloss,
        mv_participantcalldata.audiotxpkgloss,
        mv_participantcalldata.videorxjitter,
        mv_participantcalldata.videotxjitter,
        mv_participantcalldata.audiorxjitter,
        mv_participantcalldata.audiotxjitter,
        mv_participantcalldata.hasaudio,
        mv_participantcalldata.hasvideo,
        mv_participantcalldata.haspresentation,
        mv_participantcalldata.primaryprotocol,
        mv_participantcalldata.vendors,
        mv_participantcalldata.conferenceprotocols,
        mv_participantcalldata.conferencetypes,
        mv_participantcalldata.networkpeers,
        mv_participantcalldata.alltargeturisarray,
        mv_participantcalldata.alltargeturis
       FROM synergypitbull.mv_participantcalldata;
      
""";
    /// <summary>
    /// Publishes tags with their type and optional coordinates (lat, long, haslocation) as stored
    /// in mv_tags.
    /// </summary>
    static string tags =>
    """

    CREATE OR replace VIEW synergypitbull.tags_view
    AS SELECT mv_tags.id,
        mv_tags.originalname,
        mv_tags.name,
        mv_tags.tagtypeid,
        mv_tags.tagtypename,
        mv_tags.lat,
        mv_tags.long,
        mv_tags.haslocation
       FROM synergypitbull.mv_tags;
    
""";

    /// <summary>
    /// Concatenates the fragments in a fixed order into one multi-statement batch. Each fragment
    /// ends with a semicolon and starts on a new line, so the statements run separately. None of
    /// these views reads another, so the order is not a dependency order. A new property has no
    /// effect until it is appended here.
    /// </summary>
    public static string Script =>
        allCallgraphsView +
        attendeePeoplecounter +
        atendeePeopleSensor +
        coreResources +
        describers +
        geotravelReport +
        meetingGraphs +
        meetingParticipants +
        networkPeers +
        participantCalldata +
        tags;
        
}


/// <summary>
/// The $$ raw-literal prefix means only double-brace {{...}} would interpolate. Single-brace JSON
/// paths such as '{Attributes,Data,uri}' and the '$date' keys therefore pass through as literal
/// SQL, and since none of the three scripts contains a double brace, each field is a constant
/// string.
/// </summary>
public class SQLCode
{
    /// <summary>
    /// Rebuilds participantcalldata in one transaction from calls rows filtered to participant
    /// graphs, then adds the unique index on id that REFRESH ... CONCURRENTLY needs. Time columns
    /// derive from connectedat: a May timestamp gives 'Q2', hour 14 gives '14:00', and both weekday
    /// indexes use ISODOW (Monday 1 to Sunday 7). Packet loss takes the first non-null of two JSON
    /// fields, and GREATEST with 0 turns NULL or negatives into 0; for example, NULL and 2.5 give
    /// 2.5. uri prefers describer2.masteruri, whose subquery must return at most one row per uri.
    /// </summary>
    public string one = $$"""
-- participantcalldata
begin;
DROP MATERIALIZED VIEW IF EXISTS participantcalldata;
CREATE MATERIALIZED VIEW participantcalldata AS
    SELECT
        a.modifiedat,
        data,
        (
            CASE WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)=1 THEN 'Q1'
                    WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)=2 THEN 'Q2'
                    WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)=3 THEN 'Q3'
                    WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)=4 THEN 'Q4'
            END
        ) as quarter,

        EXTRACT(WEEK FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)::int as week,
        EXTRACT(ISODOW FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)::int as weekdayisoindex,
        EXTRACT(ISODOW FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)::int as weekdayindex,
        EXTRACT(HOUR FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)::text || ':00' as hour,
        EXTRACT(HOUR FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz)::int as hourindex,
        to_char( (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz, 'Day') as weekday,
        a.skynetlink as id,
        COALESCE( (select masteruri from describer2 where (a.data#>>'{Attributes,Data,uri}') = uri ), (a.data#>>'{Attributes,Data,uri}')) as uri,
        (a.data#>>'{Attributes,Data,uri}') as originaluri,
        (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz as connectedat,
        (a.data#>>'{Attributes,Data,disconnectedat,$date}')::timestamptz as disconnectedat,
        (a.data#>>'{Attributes,Data,durationseconds}')::int as durationseconds,
        (a.data#>>'{Attributes,Data,effectivedurationseconds}')::int as effectivedurationseconds,
        (a.data#>>'{Attributes,Data,isassumedhost}') as ishost,
        --EXTRACT(EPOCH FROM ((a.data#>>'{Attributes,Data,disconnectedat,$date}')::timestamptz -(a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz )) as durationseconds,
        (a.data#>>'{Attributes,Data,callgraphlink}') as callgraphlink,
        (select a.data #> '{Attributes,Data,targeturis,Data}'->>0) as primarytargeturi,
        (a.data#>>'{Attributes,Data,primarynodeparticipantcallrecordlink}') as callrecordlink,
        GREATEST(COALESCE(
            (a.data#>>'{Attributes,Data,video,Data,rx,Data,packagelosspct}')::float,
            (a.data#>>'{Attributes,Data,rxvideo,Data,packetstatistics,Data,packetlossburstsdensity}')::float
        ),0) as videorxpkgloss,
        GREATEST(COALESCE(
            (a.data#>>'{Attributes,Data,video,Data,tx,Data,packagelosspct}')::float,
            (a.data#>>'{Attributes,Data,txvideo,Data,packetstatistics,Data,packetlossburstsdensity}')::float
        ),0) as videotxpkgloss,
        GREATEST(COALESCE(
            (a.data#>>'{Attributes,Data,audio,Data,rx,Data,packagelosspct}')::float,
            (a.data#>>'{Attributes,Data,rxaudio,Data,packetstatistics,Data,packetlossburstsdensity}')::float
        ),0) as audiorxpkgloss,
        GREATEST(COALESCE(
            (a.data#>>'{Attributes,Data,audio,Data,tx,Data,packagelosspct}')::float,
            (a.data#>>'{Attributes,Data,txaudio,Data,packetstatistics,Data,packetlossburstsdensity}')::float
        ),0) as audiotxpkgloss,

        0.0 as videorxjitter,
        0.0 as videotxjitter,
        0.0 as audiorxjitter,
        0.0 as audiotxjitter,

        (a.data#>>'{Attributes,Data,reportingtags,Data,isaudio}')::boolean as hasaudio,
        (a.data#>>'{Attributes,Data,reportingtags,Data,isvideo}')::boolean as hasvideo,
        (a.data#>>'{Attributes,Data,reportingtags,Data,ispresentation}')::boolean as haspresentation,
        COALESCE((a.data#>>'{Attributes,Data,reportingtags,Data,primaryprotocol}'), '')::text as primaryprotocol,
        array_to_string(ARRAY(select jsonb_array_elements_text(data #> '{Attributes,Data,vendorplatforms,Data}')) , ',') as vendors,
        ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,conferenceprotocols,Data}')) as conferenceprotocols,
        ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,conferencetypes,Data}') ) as conferencetypes,
        ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,networkpeers,Data}') ) as networkpeers,
        array_to_string(ARRAY(select jsonb_array_elements_text(data #> '{Attributes,Data,targeturis,Data}')) , ',') as alltargeturis
    FROM calls a
    WHERE (a.localpathltree ~ 'participantgraphs.*') AND (a.classesarray @> ARRAY['participantgraph'])
    order by 1 desc
    --limit 100
    ;
CREATE UNIQUE INDEX idx_participantcalldata_id ON participantcalldata (id);
commit;
--REFRESH MATERIALIZED VIEW CONCURRENTLY participantcalldata;
--select *  from participantcalldata;


""";

    /// <summary>
    /// Rebuilds describers from base rows of class describer. These are left-joined to
    /// megadescriber rows on the describer's megadescriberlink or, when that is absent, on its own
    /// skynetlink; unmatched rows get NULL masteruri and tags. alltags appends country, location,
    /// department and client to customtags and keeps NULLs as elements, so customtags {a} with only
    /// country x set gives {a,x,NULL,NULL,NULL}. The refresh and select run after commit, relying
    /// on the unique index just created.
    /// </summary>
    public string two = $$"""
--describers
        begin;
DROP MATERIALIZED VIEW describers;
CREATE MATERIALIZED VIEW describers AS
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
    FROM base a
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
        from base WHERE (localpathltree ~ 'megadescribers') AND (classesarray @> ARRAY['megadescriber'])
    ) b ON (COALESCE(a.data #>> '{Attributes,Data,megadescriberlink}', a.skynetlink) = b.id )
    WHERE (a.localpathltree ~ 'megadescribers') AND (a.classesarray @> ARRAY['describer'])
    order by 1;
CREATE UNIQUE INDEX idx_describers_id ON describers (id);
commit;

REFRESH MATERIALIZED VIEW CONCURRENTLY describers;
select *  from describers;

""";

    /// <summary>
    /// Rebuilds networkpeers from base rows of class networkpeercdrsource under the helheimglobals
    /// path, copying the JSON fields and the whole data document, with vendor_brand as a constant
    /// empty string. The unique index on id lets the trailing REFRESH ... CONCURRENTLY run; the
    /// commented queries at the end never execute.
    /// </summary>
    public string three = $$"""



begin;
DROP MATERIALIZED VIEW IF EXISTS networkpeers;
CREATE MATERIALIZED VIEW networkpeers AS
    SELECT
            data,
            a.skynetlink AS id,
            (a.data #>> '{Attributes,Data,networkpeerid}') AS networkpeerid,
            (a.data #>> '{Attributes,Data,lastseensourceip}') AS lastseensourceip,
            (a.data #>> '{Attributes,Data,name}') AS name,
            (a.data #>> '{Attributes,Data,networkpeernetworkpeerapitargetskynetlink}') AS networkpeernetworkpeerapitargetskynetlink,
            '' as vendor_brand
    FROM base a

    WHERE (a.localpathltree ~ 'helheimglobals') AND (a.classesarray @> ARRAY['networkpeercdrsource'])
    order by 1;
CREATE UNIQUE INDEX idx_networkpeers_id ON networkpeers (id);
commit;

REFRESH MATERIALIZED VIEW CONCURRENTLY networkpeers;
select *  from networkpeers;
--select skynetlink as uniqueid, data #>> '{Attributes,Data,uri}' as uri, COALESCE(data #>> '{Attributes,Data,megadescriberlink}', skynetlink) as megadescriberlink from base where ((localpathltree ~ 'megadescribers') AND (classesarray @> ARRAY['describer'])) order by 3;
--select * from base WHERE (localpathltree ~ 'megadescribers');

""";
}

/// <summary>
/// Describes one view to be created and refreshed: its body query (the text after AS), schema,
/// schedule and indexes. The factories give related objects a shared base name; for example, "tags"
/// yields tags_old, tags_new and the combined tags. GetCreateSQLQuery and GetRefreshSQLQuery read
/// the current state, so replacements and indexes must be added before either is called.
/// </summary>
public class SQLMatViewObject
{
    /// <summary>
    /// The final name, including any _old or _new suffix; it is inserted unquoted into every
    /// statement and index name, and GetRefreshSQLQuery matches it by substring.
    /// </summary>
    public string Name;
    public string Schema;
    /// <summary>
    /// Set to 0 for _old objects, to the caller's value for _new objects and to 900 for combined
    /// views; none of the SQL builders in this class read it.
    /// </summary>
    public int RefreshIntervalSeconds;
    /// <summary>
    /// Stored as given; no method in this class reads it.
    /// </summary>
    public string? RefreshIntervalOverrideConfigKey;
    /// <summary>
    /// Holds only the part after "AS": GetCreateSQLQuery prepends the CREATE header, and
    /// AddReplacement rewrites this text in place, so a replacement cannot be undone on the same
    /// object.
    /// </summary>
    private string CreateSQLQuery;

    /// <summary>
    /// False only when the constructor receives false, as CreateBundledView does; the object then
    /// creates a plain view, and GetRefreshSQLQuery returns an empty string.
    /// </summary>
    public bool IsMateralized { get; private set; }

    /// <summary>
    /// The factories below use EverySundayMidnight for _old objects and IntervalBased for _new and
    /// combined ones; none of them picks EveryMidnightUTC.
    /// </summary>
    public enum StaticSchedule
    {
        EverySundayMidnight,
        EveryMidnightUTC,
        IntervalBased
    }
    public StaticSchedule ScheduleType;

    /// <summary>
    /// Makes a materialized view named name + "_old" with interval 0 on the Sunday schedule; for
    /// example, ("meetinggraphs", q) gives synergypitbull.meetinggraphs_old.
    /// </summary>
    public static SQLMatViewObject CreateOldQuery(string name, string createquery, string schema = "synergypitbull")
    {
        return new SQLMatViewObject(name + "_old", 0, createquery, StaticSchedule.EverySundayMidnight, schema: schema);
    }
    /// <summary>
    /// Makes a materialized view named name + "_new" with the given refresh interval in seconds on
    /// the interval schedule.
    /// </summary>
    public static SQLMatViewObject CreateNewQuery(string name, string createquery, int refreshinterval, string schema = "synergypitbull")
    {
        return new SQLMatViewObject(name + "_new", refreshinterval, createquery, StaticSchedule.IntervalBased, schema: schema);
    }
    /// <summary>
    /// Makes a non-materialized view under the bare name, with its body produced by
    /// SQLQueryConst.GenerateMVFromOldNewSplit from the same name and schema. Its refresh SQL is
    /// empty, so the 900-second interval is only stored.
    /// </summary>
    public static SQLMatViewObject CreateBundledView(string name, string schema = "synergypitbull")
    {
        return new SQLMatViewObject(name, 900, SQLQueryConst.GenerateMVFromOldNewSplit(name, schema), StaticSchedule.IntervalBased, false, schema: schema);
    }


    /// <summary>
    /// Holds one index definition and renders it as CREATE [UNIQUE] INDEX CONCURRENTLY, naming it
    /// from the table and the fields in the order they were added.
    /// </summary>
    public class IndexObject
    {
        private bool IsUnique;
        private List<string> Fields = new List<string>();
        private string IndexType = String.Empty;

        /// <summary>
        /// A null or empty indextype leaves String.Empty in place. A non-null fields list is kept
        /// by reference, so later changes made to it by the caller show up in the rendered index.
        /// </summary>
        public IndexObject(bool isunique, string? indextype = "", List<string>? fields = null)
        {
            IsUnique = isunique;
            if (fields != null)
            {
                Fields = fields;
            }
            if (String.IsNullOrEmpty(indextype) == false)
            {
                IndexType = indextype;
            }
        }

        /// <summary>
        /// Appends a column without checking for duplicates; a repeated field also repeats in the
        /// index name.
        /// </summary>
        public void AddField(string fieldname)
        {
            Fields.Add(fieldname);
        }

        /// <summary>
        /// The leading space lets CREATE{GetUnique()} INDEX read as either CREATE UNIQUE INDEX or
        /// CREATE INDEX.
        /// </summary>
        private string GetUnique()
        {
            if (IsUnique)
            {
                return " UNIQUE";
            }

            return String.Empty;
        }

        /// <summary>
        /// Joins fields with underscores: table describers_new with fields id and uri gives
        /// idx_describers_new_id_uri; with no fields, the name ends in a bare underscore.
        /// </summary>
        private string GetName(string tablename)
        {
            return $"idx_{tablename}_{String.Join("_", Fields)}";
        }

        /// <summary>
        /// For example, unique with fields id,uri, table tags_new and schema synergypitbull gives
        /// CREATE UNIQUE INDEX CONCURRENTLY idx_tags_new_id_uri ON synergypitbull.tags_new
        /// (id,uri);. PostgreSQL refuses CONCURRENTLY inside a transaction block, so
        /// GetCreateSQLQuery emits this after COMMIT.
        /// </summary>
        public string SQLIndexCreateString(string tablename, string schema)
        {
            return $"CREATE{GetUnique()} INDEX CONCURRENTLY {GetName(tablename)} ON {schema}.{tablename} ({String.Join(",", Fields)});";
        }
    }

    /// <summary>
    /// Rendered in insertion order, after the CREATE transaction.
    /// </summary>
    private List<IndexObject> IndexObjects = new List<IndexObject>();

    /// <summary>
    /// Stores the arguments as given; the body is not checked or changed until AddReplacement is
    /// called.
    /// </summary>
    public SQLMatViewObject(string name, int refreshinterval, string createquery, StaticSchedule scheduletype = StaticSchedule.IntervalBased, bool ismateralized = true, string schema = "synergypitbull", string? refreshIntervalOverrideConfigKey = null)
    {
        ScheduleType = scheduletype;
        IsMateralized = ismateralized;
        Schema = schema;
        Name = name;
        RefreshIntervalSeconds = refreshinterval;
        RefreshIntervalOverrideConfigKey = refreshIntervalOverrideConfigKey;
        CreateSQLQuery = createquery;
    }

    /// <summary>
    /// Splits fieldcsv on commas without trimming, so "id, uri" yields the column " uri", with its
    /// space, in both the name and the column list. An empty string leaves the index with no
    /// fields. The IndexObject is not returned, so its fields are fixed once this call ends.
    /// </summary>
    public void AddIndex(bool isunique, string? indextype = null, string fieldcsv = "")
    {
        List<string>? fields = null;
        if (String.IsNullOrEmpty(fieldcsv) == false)
        {
            fields = new List<string>(fieldcsv.Split(","));
        }

        IndexObject indx = new IndexObject(isunique, indextype, fields);
        IndexObjects.Add(indx);
    }

    /// <summary>
    /// Replaces every occurrence of placeholder in the body with the target's schema-qualified
    /// name; for example, a target from CreateNewQuery("tags", …) inserts synergypitbull.tags_new.
    /// The match is ordinal and case-sensitive, an empty placeholder makes String.Replace throw,
    /// and the call must come before GetCreateSQLQuery.
    /// </summary>
    public void AddReplacement(string placeholder, SQLMatViewObject target)
    {
        CreateSQLQuery = CreateSQLQuery.Replace(placeholder, $"{target.Schema}.{target.Name}");
    }

    /// <summary>
    /// Per-view run data that starts at defaults: a null hash, DateTime's default value and 0
    /// seconds.
    /// </summary>
    public class RuntimeStats
    {
        public string? CurrentViewHash;
        public DateTime LastRefresh;
        public double LastRunDurationSecons;
    }

    public RuntimeStats Stats = new RuntimeStats();

    /// <summary>
    /// Materialized views get a REFRESH statement and plain views an empty string. Only names
    /// containing "unbookstatus" use CONCURRENTLY; the match is case-sensitive and also hits
    /// suffixed names such as unbookstatus_old. CONCURRENTLY needs a unique index and keeps the
    /// view readable, while the plain REFRESH used for the rest blocks reads until it finishes.
    /// </summary>
    public string GetRefreshSQLQuery
    {
        get
        {
            if (IsMateralized)
            {
                //Async Concurrent requires indexes on all materialized views
                if (Name.Contains("unbookstatus"))
                {
                    return $"REFRESH MATERIALIZED VIEW CONCURRENTLY {Schema}.{Name};";
                }

                return $"REFRESH MATERIALIZED VIEW {Schema}.{Name};";
            }

            return "";
        }
    }

    /// <summary>
    /// Builds BEGIN;, then CREATE [MATERIALIZED] VIEW schema.name AS, the body, the GRANT and
    /// COMMIT; on separate lines, followed by one index statement per IndexObject. The body must
    /// end its own statement with a semicolon, because the GRANT follows on the next line. For
    /// plain views, the empty mat leaves a double space, which SQL ignores.
    /// </summary>
    public string GetCreateSQLQuery(string owner)
    {
        string mat = (IsMateralized) ? "MATERIALIZED" : "";

        StringBuilder strbuilder = new StringBuilder();
        strbuilder.AppendLine("BEGIN;");
        strbuilder.AppendLine($"CREATE {mat} VIEW {Schema}.{Name} AS ");
        strbuilder.AppendLine(CreateSQLQuery);
        strbuilder.AppendLine(GenerateAlterOwnerString(owner));
        strbuilder.AppendLine("COMMIT;");
        // Index statements follow COMMIT because CREATE INDEX CONCURRENTLY is refused inside a
        // transaction block; if one of them fails, the view itself has already been committed.
        foreach (var e in IndexObjects)
        {
            strbuilder.AppendLine(e.SQLIndexCreateString(Name, Schema));
        }

        return strbuilder.ToString();
    }

    /// <summary>
    /// Emits GRANT SELECT for username on this view; it does not change ownership, and the username
    /// is inserted unquoted.
    /// </summary>
    public string GenerateAlterOwnerString(string username)
    {
        return $"GRANT SELECT ON {Schema}.{Name} TO {username};";
    }
}

/// <summary>
/// On construction, registers every prepared view object with the given adapter in one fixed
/// sequence.
/// </summary>
public class SQLMatViewRuntimeObjects
{
    public SQLMatViewRuntimeObjects(SQLViewAdapter syncadapter)
    {
        // Runs first, so the static objects read below are set up before they are passed to the
        // adapter.
        SQLMatViewStaticRuntimeObjects.Init();

        // Objects without a split come first; from here on, each ...Old and ...New pair is added
        // immediately before its combined object.
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.NetworkPeers);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.Tags);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.Describers);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.ParticipantCalldataOld);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.ParticipantCalldataNew);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.ParticipantCalldata);

        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.ConferenceCalldataOld);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.ConferenceCalldataNew);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.ConferenceCalldata);

        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.CoreResources);

        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingGraphsOld);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingGraphsNew);
        syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingGraphs);
        
        {
            // The surrounding braces only form a scope; these registrations run unconditionally,
            // like the ones above.
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsOld);
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsNew);
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipants);

            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsPeopleCounterOld);
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsPeopleCounterNew);
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsPeopleCounter);

            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsSensorDataOld);
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsSensorDataNew);
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.MeetingParticipantsSensorData);

            // GeoTravelReport and UnbookStatus have no old/new pair and are registered last, after
            // all meeting objects.
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.GeoTravelReport);
            syncadapter.AddViewObject(SQLMatViewStaticRuntimeObjects.UnbookStatus);
        }
    }
}
