/*
 * Builds PostgreSQL query text for reporting views over JSONB documents, mostly in the
 * synergypitbull schema; nothing here opens a connection or runs a query. Each view reads fields
 * from the data column along Attributes,Data paths with #>>, casts them, and turns stored
 * placeholders (the '__NOT_SET__' string or the year-1400 timestamp) into NULL. Fixed views are
 * string constants. Time-split views are methods that take a QueryType and append a modifiedat
 * filter from GetTimeWhereClause, which takes its boundary from GetStartOfWeekDateJsonString and
 * ToJsonDate. GenerateMVFromOldNewSplit then returns a UNION of a name's _old and _new relations,
 * the intended targets for the OLD and NEW forms of a query.
 */
using System;

namespace DorviLia.Bifrost.ViewManager
{
	/// <summary>
	/// Holds no mutable state; every builder is a pure string function apart from reading
	/// DateTime.UtcNow through GetTimeWhereClause, so text built at different times can carry
	/// different week boundaries.
	/// </summary>
	public static class SQLQueryConst
	{

		#region Meeting, Attendee, Sensors

		/// <summary>
		/// Per-record sensor aggregation: the inner select turns each sensordata record's
		/// sensordatahistory array into one row per sample, and the join links each record to the
		/// sample rows whose 'sensordata/'-prefixed link equals its own. The same text opens
		/// AttendeesPeopleCounters and AttendeesAllSensorData, which then add a WHERE clause and
		/// GROUP BY 1,2; this constant carries neither.
		/// </summary>
		private const string AllSensors = @"
            SELECT
                (data#>>'{Attributes,Data,meetinggraphlink}')::text as meetinggraphlink,
                'sensordata/' || m.skynetlink as sensordataid,
                max(m.modifiedat) as recordmodifiedat,
                avg(sensorsample.valueint)::DOUBLE PRECISION AS peoplecountavg,
                max(sensorsample.valueint) AS peoplecountmax,
                min(sensorsample.valueint) AS peoplecountmin,
                sum(sensorsample.valueint) AS peoplecountaccumulated,
                mode() WITHIN GROUP (ORDER BY sensorsample.valueint) AS peoplecountmode,
                count(sensorsample.valueint) as peoplecountsamplecount,
                min(sensorsample.sampledat) AS presencestartat,
                max(sensorsample.sampledat) AS presenceendat,
                max(sensorsample.sampledat) as lastupdatedat,
                date_part('epoch', (max(sensorsample.sampledat)-min(sensorsample.sampledat))) as durationseconds,
                array_agg(DISTINCT sensorsample.sensorid) as sensorids
                FROM synergypitbull.sensordata m
                JOIN (
                    SELECT
                        id as id,
                        'sensordata/' || skynetlink as sensordataid,
                        data#>>'{Attributes,Data,attendeegraphlink}' as attendeegraphlink,
                        data#>>'{Attributes,Data,meetinggraphlink}' as meetinggraphlink,
                        data#>>'{Attributes,Data,coreresourceid}' as coreresourceid,
                        jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,sensorid}' as sensorid,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,timestamp,$date}')::timestamptz as sampledat,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valueint}')::int as valueint,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuebool}')::boolean as valuebool,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuedouble}')::DOUBLE PRECISION as valuedouble,
                        NULLIF('__NOT_SET__',(jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuestring}'))::text as valuestring,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuetype}')::text as valuetype,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,sensortypename}')::text as sensortypename
                    FROM synergypitbull.sensordata
                ) sensorsample ON ('sensordata/' || m.skynetlink = sensorsample.sensordataid)
            ";

		/// <summary>
		/// Lists endpoint resources. It uses exact equality on localpathltree, so only rows whose
		/// path is exactly resources.endpoints are returned, ordered by id. attachedsensors becomes
		/// a text array, empty when the JSON array has no elements.
		/// </summary>
		public const string CoreResources = @"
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
            ORDER BY 1;";

		/// <summary>
		/// Tag definitions, newest modification first. Numeric types 0 to 5 map to names through
		/// the CASE; any other value leaves tagtypename NULL while tagtypeid still shows the
		/// number. lat and long become NULL when the stored text is '__NOT_SET__'. haslocation
		/// tests only whether the latitude key is present, not its value.
		/// </summary>
		public const string TagsView = @"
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
        ";

		/// <summary>
		/// Network peers that are CDR sources under the helheimglobals path, ordered by skynetlink.
		/// vendor_brand is always the empty string, so the column exists with no data behind it.
		/// </summary>
		public const string NetworkPeersView = @"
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
            ";

		/// <summary>
		/// Geo-distance report rows. A row is kept only if its hub distance is above zero or ishub
		/// is true. A row with distance 0 and ishub false is dropped, and so is one where both
		/// fields are missing, because NULL &gt; 0 is not true and NULL IS TRUE is false.
		/// </summary>
		public const string GeoTravelReportView = @"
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
            ";

		/// <summary>
		/// Resolves each describer to its megadescriber. The join key is megadescriberlink when the
		/// describer has one, otherwise the describer's own skynetlink. Because this is a LEFT
		/// JOIN, a describer with no matching megadescriber keeps its own uri and gets NULL for
		/// masteruri and every tag column. alltags appends country, location, department and client
		/// to the custom tags even when they are NULL. For example, custom tags {a} with only
		/// country X set give {a,X,NULL,NULL,NULL}.
		/// </summary>
		public const string DescriberView = @"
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
            ";

		/// <summary>
		/// Passes the columns of synergyjoin.viewunbookingstatus_v2 through unchanged and
		/// unfiltered.
		/// </summary>
		public const string UnbookStatusView = @"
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
            FROM synergyjoin.viewunbookingstatus_v2;";

		#endregion Meeting, Attendee, Sensors

		#region Helper classes and methods
		/// <summary>
		/// Selects which side of the start-of-week boundary GetTimeWhereClause filters on.
		/// </summary>
		public enum QueryType
		{
			/// <summary>
			/// Rows with modifiedat strictly before the start of the current UTC week.
			/// </summary>
			OLD,
			/// <summary>
			/// Rows with modifiedat strictly after the start of the current UTC week.
			/// </summary>
			NEW
		};

		/// <summary>
		/// Returns a quoted SQL literal, not JSON. 'T' and 'Z' are not .NET format specifiers, so
		/// they are written literally, and the value is not converted to UTC. The caller must pass
		/// a time that is already UTC for the trailing Z to be true. InvariantCulture keeps the
		/// digits and separators fixed whatever the thread culture is.
		/// </summary>
		public static string ToJsonDate(DateTime d)
		{
			// e.g. '2025-12-15T00:00:00Z'
			return "'" + d.ToString("yyyy-MM-ddTHH:mm:ssZ",
				System.Globalization.CultureInfo.InvariantCulture) + "'";
		}

		/// <summary>
		/// Weeks start on Sunday here because DayOfWeek numbers Sunday as 0 and Saturday as 6.
		/// </summary>
		public static string GetStartOfWeekDateJsonString(DateTime d)
		{
			// Convert DayOfWeek to an integer offset
			int dowIndex = (int)d.DayOfWeek;

			// Subtracting the day index lands on Sunday of the same week, and .Date truncates to
			// midnight while keeping d's Kind. For example, a Wednesday at 14:30 has index 3, so
			// the result is the previous Sunday at 00:00, and a Sunday maps to its own midnight.
			DateTime startOfWeek = d.AddDays(-dowIndex).Date;

			return ToJsonDate(startOfWeek);
		}

		/// <summary>
		/// Composes a query over two relations named by suffixing mvbasename. For example,
		/// ("meetinggraphs", "rpt") gives select * from rpt.meetinggraphs_old UNION select * from
		/// rpt.meetinggraphs_new;. Both relations must have compatible column lists, because select
		/// * is positional.
		/// </summary>
		static public string GenerateMVFromOldNewSplit(string mvbasename, string schema)
		{
			string oldname = mvbasename + "_old";
			string newname = mvbasename + "_new";
			// Names are inserted verbatim with no quoting. UNION, unlike UNION ALL, also removes
			// duplicate rows, both within each relation and across the two.
			return $"select * from {schema}.{oldname} UNION select * from {schema}.{newname};";
		}

		#endregion Helper classes and methods

		#region Reason for the schedule

		/// <summary>
		/// People-count statistics per meeting graph link and sensordata record. The filter keeps
		/// only samples whose sensortypename is 'peoplecount'. The time filter applies to
		/// modifiedat, which the sample subquery does not expose, so it resolves to the sensordata
		/// record m. A record is therefore split by when it was last modified, not by when its
		/// samples were taken.
		/// </summary>
		static public string AttendeesPeopleCounters(QueryType qtype)
		{
			// Every jsonb_array_elements call expands the same history array. PostgreSQL runs
			// set-returning functions in a select list in lockstep, so sample row n combines the
			// fields of history entry n. durationseconds is the span between the first and last
			// sample, for example 10:00 to 10:45 gives 2700.
			string query = @"
            SELECT
                (data#>>'{Attributes,Data,meetinggraphlink}')::text as meetinggraphlink,
                'sensordata/' || m.skynetlink as sensordataid,
                max(m.modifiedat) as recordmodifiedat,
                avg(sensorsample.valueint)::DOUBLE PRECISION AS peoplecountavg,
                max(sensorsample.valueint) AS peoplecountmax,
                min(sensorsample.valueint) AS peoplecountmin,
                sum(sensorsample.valueint) AS peoplecountaccumulated,
                mode() WITHIN GROUP (ORDER BY sensorsample.valueint) AS peoplecountmode,
                count(sensorsample.valueint) as peoplecountsamplecount,
                min(sensorsample.sampledat) AS presencestartat,
                max(sensorsample.sampledat) AS presenceendat,
                max(sensorsample.sampledat) as lastupdatedat,
                date_part('epoch', (max(sensorsample.sampledat)-min(sensorsample.sampledat))) as durationseconds,
                array_agg(DISTINCT sensorsample.sensorid) as sensorids
                FROM synergypitbull.sensordata m
                JOIN (
                    SELECT
                        id as id,
                        'sensordata/' || skynetlink as sensordataid,
                        data#>>'{Attributes,Data,attendeegraphlink}' as attendeegraphlink,
                        data#>>'{Attributes,Data,meetinggraphlink}' as meetinggraphlink,
                        data#>>'{Attributes,Data,coreresourceid}' as coreresourceid,
                        jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,sensorid}' as sensorid,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,timestamp,$date}')::timestamptz as sampledat,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valueint}')::int as valueint,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuebool}')::boolean as valuebool,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuedouble}')::DOUBLE PRECISION as valuedouble,
                        NULLIF('__NOT_SET__',(jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuestring}'))::text as valuestring,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuetype}')::text as valuetype,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,sensortypename}')::text as sensortypename
                    FROM synergypitbull.sensordata
                ) sensorsample ON ('sensordata/' || m.skynetlink = sensorsample.sensordataid)
            ";

			// GROUP BY 1,2 groups by meetinggraphlink and sensordataid, the first two output
			// columns. Reordering the select list changes the grouping.
			query += @"
            WHERE sensorsample.sensortypename = 'peoplecount'
                  AND " + GetTimeWhereClause("modifiedat", qtype) + @"
            GROUP BY 1,2;";
			return query;
		}

		/// <summary>
		/// Builds the modifiedat comparison for either side of the split. The boundary is
		/// recomputed from DateTime.UtcNow on every call, so two queries built on either side of
		/// Sunday midnight UTC compare against different weeks.
		/// </summary>
		static private string GetTimeWhereClause(string col, QueryType qtype)
		{
			// Quoted UTC midnight of the current week's Sunday, for example a literal ending in
			// T00:00:00Z, compared directly against the column.
			string dateStr = GetStartOfWeekDateJsonString(DateTime.UtcNow);
			switch (qtype)
			{
				// The OLD form is built as the text col < 'yyyy-MM-ddT00:00:00Z'.
				case QueryType.OLD:
					return col + " < " + dateStr;
				case QueryType.NEW:
					return " " + col + " > " + dateStr;
				default:
					// Reached only by a QueryType value cast from an integer outside OLD and NEW.
					throw new Exception("Bogus error - query type is not valid");
			}
		}

		/// <summary>
		/// Same aggregation as AttendeesPeopleCounters without the sensor-type filter, so every
		/// sensor type's samples go into each group. The value statistics ignore samples whose
		/// valueint is NULL, and peoplecountsamplecount counts only non-NULL values.
		/// presencestartat, presenceendat and durationseconds, however, span the sample times of
		/// every type.
		/// </summary>
		static public string AttendeesAllSensorData(QueryType qtype)
		{
			string query = @"
            SELECT
                (data#>>'{Attributes,Data,meetinggraphlink}')::text as meetinggraphlink,
                'sensordata/' || m.skynetlink as sensordataid,
                max(m.modifiedat) as recordmodifiedat,
                avg(sensorsample.valueint)::DOUBLE PRECISION AS peoplecountavg,
                max(sensorsample.valueint) AS peoplecountmax,
                min(sensorsample.valueint) AS peoplecountmin,
                sum(sensorsample.valueint) AS peoplecountaccumulated,
                mode() WITHIN GROUP (ORDER BY sensorsample.valueint) AS peoplecountmode,
                count(sensorsample.valueint) as peoplecountsamplecount,
                min(sensorsample.sampledat) AS presencestartat,
                max(sensorsample.sampledat) AS presenceendat,
                max(sensorsample.sampledat) as lastupdatedat,
                date_part('epoch', (max(sensorsample.sampledat)-min(sensorsample.sampledat))) as durationseconds,
                array_agg(DISTINCT sensorsample.sensorid) as sensorids
                FROM synergypitbull.sensordata m
                JOIN (
                    SELECT
                        id as id,
                        'sensordata/' || skynetlink as sensordataid,
                        data#>>'{Attributes,Data,attendeegraphlink}' as attendeegraphlink,
                        data#>>'{Attributes,Data,meetinggraphlink}' as meetinggraphlink,
                        data#>>'{Attributes,Data,coreresourceid}' as coreresourceid,
                        jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,sensorid}' as sensorid,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,timestamp,$date}')::timestamptz as sampledat,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valueint}')::int as valueint,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuebool}')::boolean as valuebool,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuedouble}')::DOUBLE PRECISION as valuedouble,
                        NULLIF('__NOT_SET__',(jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuestring}'))::text as valuestring,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,valuetype}')::text as valuetype,
                        (jsonb_array_elements((data#>'{Attributes,Data,sensordatahistory,Data}'))#>>'{Data,sensortypename}')::text as sensortypename
                    FROM synergypitbull.sensordata
                ) sensorsample ON ('sensordata/' || m.skynetlink = sensorsample.sensordataid)
            ";

			// modifiedat again resolves to the sensordata record m, and GROUP BY 1,2 again means
			// meetinggraphlink and sensordataid.
			query += @"WHERE "+ GetTimeWhereClause("modifiedat", qtype) + " GROUP BY 1,2;";
			return query;
		}

		#endregion Reason for the schedule

		#region Required query for 1st report

		/// <summary>
		/// One row per attendee-graph document with booking, call, presence and sensor-matching
		/// fields. Every timestamp equal to 1400-01-01 UTC is turned into NULL by NULLIF, so a
		/// missing time reads as NULL rather than as a real date. meetingduration is the end-to-end
		/// span in seconds, for example 09:00 to 10:30 gives 5400.
		/// </summary>
		static public string MeetingParticipantsView(QueryType qtype)
		{
			string query = @"
            SELECT
                id as id,
                skynetlink as skynetlink,
                NULLIF((a.data#>>'{Attributes,Data,coreresourceid}')::text, '__NOT_SET__') as coreresourceid,
                (a.data#>>'{Attributes,Data,name}')::text as name,
                (a.data#>>'{Attributes,Data,isbooked}')::boolean as isbooked,
                (a.data#>>'{Attributes,Data,address}')::text as address,
                NULLIF((a.data#>>'{Attributes,Data,callstartat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as callstartat,
                NULLIF((a.data#>>'{Attributes,Data,callendat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz)  as callendat,

                NULLIF((a.data#>>'{Attributes,Data,firstseenat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as firstseenat,
                NULLIF((a.data#>>'{Attributes,Data,lastseenat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as lastseenat,


                (a.data#>>'{Attributes,Data,isrecurring}')::boolean as isrecurring,
                (a.data#>>'{Attributes,Data,iscallmatched}')::boolean as iscallmatched,

                NULLIF((a.data#>>'{Attributes,Data,meetingstartat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as meetingstartat,
                NULLIF((a.data#>>'{Attributes,Data,meetingendat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as meetingendat,

                NULLIF((a.data#>>'{Attributes,Data,presencestartat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as presencestartat,
                NULLIF((a.data#>>'{Attributes,Data,presenceendat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as presenceendat,

                (a.data#>>'{Attributes,Data,issensormatched}')::boolean as issensormatched,
                date_part('epoch',
                        (a.data#>>'{Attributes,Data,meetingendat,$date}')::timestamptz - (a.data#>>'{Attributes,Data,meetingstartat,$date}')::timestamptz
                ) as meetingduration,
                (a.data#>>'{Attributes,Data,matchingquality}')::int as matchingquality,
                (a.data#>>'{Attributes,Data,meetinggraphlink}')::text as meetinggraphlink,
                (a.data#>>'{Attributes,Data,sensordataresourcelink}')::text as sensordataresourcelink,

                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,participantgraphlinks,Data}')) as participantgraphlinks,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,foundtypes,Data}')) as foundtypes,
                (a.data#>>'{Attributes,Data,roomsize}')::int as roomsize,

                (a.data#>>'{Attributes,Data,bookingmetadata,Data,isnoshow}')::boolean as isnoshow,
                NULLIF((a.data#>>'{Attributes,Data,bookingmetadata,Data,noshowat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as noshowat,
                (a.data#>>'{Attributes,Data,bookingmetadata,Data,isrejected}')::boolean as isrejected,
                NULLIF((a.data#>>'{Attributes,Data,bookingmetadata,Data,rejectedat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as rejectedat,
                (a.data#>>'{Attributes,Data,bookingmetadata,Data,isunbooked}')::boolean as isunbooked,
                NULLIF((a.data#>>'{Attributes,Data,bookingmetadata,Data,unbookedat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as unbookedat,
                (a.data#>>'{Attributes,Data,bookingmetadata,Data,isorganizernotified}')::boolean as isorganizernotified,
                NULLIF((a.data#>>'{Attributes,Data,bookingmetadata,Data,organizernotifedat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as organizernotifedat,
                (a.data#>>'{Attributes,Data,bookingmetadata,Data,isabortedbypresence}')::boolean as isabortedbypresence,
                NULLIF((a.data#>>'{Attributes,Data,bookingmetadata,Data,abortedbypresenceat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as abortedbypresenceat,
                (a.data#>>'{Attributes,Data,bookingmetadata,Data,iscandidateforrelease}')::boolean as iscandidateforrelease,
                NULLIF((a.data#>>'{Attributes,Data,bookingmetadata,Data,candidateforreleaseat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as candidateforreleaseat
            FROM synergypitbull.attendeegraphs a ";
			// The time filter and ORDER BY 1, by id, are appended after the FROM clause. The
			// select text must therefore end without its own WHERE.
			query += @" WHERE " +  GetTimeWhereClause("modifiedat", qtype) + " ORDER BY 1;";
			return query;
		}

		/// <summary>
		/// Meeting graphs with their meeting-type and category names. A missing basicmeetingtype or
		/// matching-category value is treated as 0. Because both lookups are INNER JOINs, a meeting
		/// whose resulting id has no row in telvaro.basicmeetingtype or telvaro.categorytype is
		/// left out. meetingduration spans minstartat to maxendat in seconds.
		/// </summary>
		static public string MeetingGraphsView(QueryType qtype)
		{
			string query = @"
            SELECT
                a.id as id,
                a.skynetlink as skynetlink,
                'meetinggraphs/' || a.skynetlink as meetinggraphid,
                (a.data#>>'{Attributes,Data,corecalendarmeetingid}')::text as corecalendarmeetingid,
                (a.data#>>'{Attributes,Data,recurringmeetinggroupid}')::text as recurringmeetinggroupid,
                -- (select name from telvaro.basicmeetingtype where id = coalesce( (a.data#>>'{Attributes,Data,basicmeetingtype}')::integer, 0)) as basicmeetingtype,
                mt.name as basicmeetingtype,
                -- (select name from telvaro.categorytype where id = coalesce( (a.data#>>'{Attributes,Data,basicmeetingtypematchingcategory}')::integer, 0)) as basicmeetingtypematchingcategory,
                ct.name as basicmeetingtypematchingcategory,
                (a.data#>>'{Attributes,Data,organizername}')::text as organizername,
                (a.data#>>'{Attributes,Data,organizeremail}')::text as organizeremail,
                (a.data#>>'{Attributes,Data,isorganizerexternal}')::boolean as isorganizerexternal,
                (a.data#>>'{Attributes,Data,bookedattendees}')::int as bookedattendees,
                (a.data#>>'{Attributes,Data,matchedattendees}')::int as matchedattendees,
                (a.data#>>'{Attributes,Data,subject}')::text as subject,
                (a.data#>>'{Attributes,Data,minstartat,$date}')::timestamptz as minstartat,
                (a.data#>>'{Attributes,Data,maxendat,$date}')::timestamptz as maxendat,
                NULLIF((a.data#>>'{Attributes,Data,mincallstartat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as mincallstartat,
                NULLIF((a.data#>>'{Attributes,Data,maxcallendat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as maxcallendat,
                NULLIF((a.data#>>'{Attributes,Data,minfirstseenat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as minfirstseenat,
                NULLIF((a.data#>>'{Attributes,Data,maxlastseenat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as maxlastseenat,
                NULLIF((a.data#>>'{Attributes,Data,minpresencestartat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as minpresencestartat,
                NULLIF((a.data#>>'{Attributes,Data,maxpresenceendat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as maxpresenceendat,
                NULLIF((a.data#>>'{Attributes,Data,minunbookstartat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as minunbookstartat,
                NULLIF((a.data#>>'{Attributes,Data,maxunbookendat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as maxunbookendat,
                NULLIF((a.data#>>'{Attributes,Data,effectivestartat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as effectivestartat,
                NULLIF((a.data#>>'{Attributes,Data,effectiveendat,$date}')::timestamptz, '1400-01-01T00:00:00+00:00'::timestamptz) as effectiveendat,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,founduris,Data}')) as founduris,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,foundmeetingaddresses,Data}')) as foundmeetingaddresses,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,callgraphlinks,Data}')) as callgraphlinks,
                date_part('epoch',
                    (a.data#>>'{Attributes,Data,maxendat,$date}')::timestamptz - (a.data#>>'{Attributes,Data,minstartat,$date}')::timestamptz
                ) as meetingduration
            FROM synergypitbull.meetinggraphs a
            inner join telvaro.basicmeetingtype mt on ( coalesce( (a.data#>>'{Attributes,Data,basicmeetingtype}')::integer, 0) = mt.id)
            inner join telvaro.categorytype ct on ( coalesce( (a.data#>>'{Attributes,Data,basicmeetingtypematchingcategory}')::integer, 0) = ct.id)
            ";
			// ORDER BY 1 sorts by a.id.
			query += @" WHERE " + GetTimeWhereClause("modifiedat", qtype) + " ORDER BY 1;";
			return query;
		}

		#endregion Required query for 1st report

		#region Required for the 2nd report

		/// <summary>
		/// Conference call graphs under the callgraphs path. durationseconds is disconnectedat
		/// minus connectedat in seconds, and is NULL if either is missing. Rows sort by id
		/// descending.
		/// </summary>
		static public string ConferenceCalldataView(QueryType qtype)
		{
			string query = @"
            SELECT
                id as id,
                skynetlink as skynetlink,
                (a.data#>>'{Attributes,Data,ishosted}')::boolean as ishosted,
                (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz as connectedat,
                (a.data#>>'{Attributes,Data,disconnectedat,$date}')::timestamptz as disconnectedat,
                date_part('epoch',
                    (a.data#>>'{Attributes,Data,disconnectedat,$date}')::timestamptz - (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz
                ) as durationseconds,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,callnodes,Data}') ) as callnodes,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,vendorplatforms,Data}') ) as vendorplatforms,
                (a.data#>>'{Attributes,Data,uniqueparticipantcount}')::int as uniqueparticipantcount,
                (a.data#>>'{Attributes,Data,accumulatedparticipantseconds}')::int as accumulatedparticipantseconds
            FROM synergypitbull.calls a
            WHERE (a.localpathltree ~ 'callgraphs.*')  AND " + GetTimeWhereClause("modifiedat", qtype) + " ORDER BY 1 DESC ;";
			return query;
		}

		/// <summary>
		/// Participant call legs with quality and calendar fields. Quarter, week and weekday are
		/// computed after moving connectedat into the time zone named by the 'timezone' row of
		/// synergypitbull.reportparameters. That lookup is a scalar subquery, so more than one such
		/// row makes the query fail, and no row makes every zone-shifted field NULL. Both weekday
		/// index columns hold ISODOW, 1 for Monday to 7 for Sunday. EXTRACT(WEEK) is the ISO week,
		/// so early January days can fall in week 52 or 53. to_char with 'Day' pads the name to
		/// nine characters, for example 'Monday   '.
		/// </summary>
		static public string ParticipantCalldataView(QueryType qtype)
		{
			// %%T%% is a token the caller must replace with a relation that has uri and masteruri
			// columns before the text can run. uri takes the mapped masteruri and falls back to
			// the original uri when nothing matches, but more than one matching row makes the
			// scalar subquery fail. For each packet-loss column, COALESCE takes the first non-NULL
			// of the two stored forms, and GREATEST with 0 lifts negatives and NULL to 0. For
			// example, NULL and NULL give 0, and -1 gives 0. primarytargeturi is the first target
			// URI, or NULL when the array is empty. The jitter columns are constant 0.0.
			string query = @"
            SELECT
                (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz as connectedat,
                (a.data#>>'{Attributes,Data,disconnectedat,$date}')::timestamptz as disconnectedat,
                a.modifiedat,
                (
                    CASE WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'))=1 THEN 'Q1'
                            WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'))=2 THEN 'Q2'
                            WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'))=3 THEN 'Q3'
                            WHEN EXTRACT(QUARTER FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'))=4 THEN 'Q4'
                    END
                ) as quarter,
                EXTRACT(WEEK FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'))::int as week,
                EXTRACT(ISODOW FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'))::int as weekdayisoindex,
                EXTRACT(ISODOW FROM (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'))::int as weekdayindex,
                to_char( (a.data#>>'{Attributes,Data,connectedat,$date}')::timestamptz AT TIME ZONE (select parametervalue from synergypitbull.reportparameters where parametername = 'timezone'), 'Day') as weekday,
                'calls/' || a.skynetlink as id,
                COALESCE( (select masteruri from %%T%% where (a.data#>>'{Attributes,Data,uri}') = uri ), (a.data#>>'{Attributes,Data,uri}')) as uri,
                (a.data#>>'{Attributes,Data,uri}') as originaluri,
                (a.data#>>'{Attributes,Data,durationseconds}')::int as durationseconds,
                (a.data#>>'{Attributes,Data,effectivedurationseconds}')::int as effectivedurationseconds,
                (a.data#>>'{Attributes,Data,isassumedhost}') as ishost,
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
                COALESCE((a.data#>>'{Attributes,Data,primaryprotocol}'), '')::text as primaryprotocol,
                array_to_string(ARRAY(select jsonb_array_elements_text(data #> '{Attributes,Data,vendorplatforms,Data}')) , ',') as vendors,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,conferenceprotocols,Data}')) as conferenceprotocols,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,conferencetypes,Data}') ) as conferencetypes,
                ARRAY(SELECT jsonb_array_elements_text(data #> '{Attributes,Data,networkpeers,Data}') ) as networkpeers,
                ARRAY(select jsonb_array_elements_text(data #> '{Attributes,Data,targeturis,Data}') )  as alltargeturisarray,
                array_to_string(ARRAY(select jsonb_array_elements_text(data #> '{Attributes,Data,targeturis,Data}')) , ',') as alltargeturis
            FROM synergypitbull.calls a WHERE (a.localpathltree ~ 'participantgraphs.*') and " + GetTimeWhereClause("modifiedat", qtype) + " ORDER BY 1 DESC ;";
			// ORDER BY 1 DESC sorts by connectedat, newest first. PostgreSQL puts NULL connectedat
			// rows ahead of all others in descending order.
			return query;
		}

		#endregion Required for the 2nd report
	}
}
