/*
 * Stores timestamped sensor readings per calendar and meeting, and reads back the readings from
 * the last hour. Three read queries differ in their filters. Two keep only rows tied to a
 * scheduled meeting, or people-count rows, and one of those also filters by calendar. The third
 * takes every reading in the window. All return newest first. A retention delete removes rows
 * older than a given number of days.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class SensorDataRepository
    {
        public void SaveSensorData(IDbConnection db, SensorData value)
        {
            // If a row clashes with the id_time_type_unique constraint, the insert is silently
            // skipped: no exception is raised and Execute affects zero rows. The created column
            // always takes the database clock, not a client value.
            var dbQuery = """

                                INSERT INTO synergyjoin.SensorData
                                (
                                    sensorid,
                                    sensortime,
                                    sensortype,
                                    value,
                                    valuekind,
                                    calendarid,
                                    scheduledmeetingid,
                                    created
                                )
                                VALUES(@sensorid, @sensortime, @sensortype, @value, @valuekind, @calendarid, @scheduledmeetingid, now())
                                ON CONFLICT ON CONSTRAINT id_time_type_unique DO NOTHING

                          """;

            db.Execute(dbQuery, new
            {
                sensorid = value.SensorId,
                sensortime = value.SensorTime,
                sensortype = value.SensorType,
                value = value.Value,
                valuekind = value.ValueKind,
                calendarid = value.CalendarId,
                scheduledmeetingid = value.ScheduledMeetingId
            });
        }


        /// <summary>
        /// This returns every qualifying row, not one per sensor. Because rows come newest first,
        /// the first row met for a sensor is its latest reading. age() of a future sensortime is
        /// negative and so passes the one-hour test.
        /// </summary>
        public List<SensorData> GetMostRecentSensorDataForAllSensorsForCalendar(IDbConnection db, string calendarId)
        {
            var dbQuery = """

                                SELECT *
                                FROM synergyjoin.sensordata
                                WHERE (scheduledmeetingid IS NOT NULL OR sensortype = 'peoplecount')
                                AND age(now(), sensortime) < INTERVAL '1 hour'
                                AND calendarid = @calendarid
                                ORDER BY sensortime DESC

                          """;

            var values = db.Query<SensorData>(dbQuery, new { calendarid = calendarId }, buffered: true).ToList();

            return values;
        }


        public List<SensorData> GetMostRecentSensorDataForAllActiveMeetings(IDbConnection db)
        {
            var dbQuery = """

                                SELECT *
                                FROM synergyjoin.sensordata
                                WHERE (scheduledmeetingid IS NOT NULL OR sensortype = 'peoplecount')
                                AND age(now(), sensortime) < INTERVAL '1 hour'
                                ORDER BY sensortime DESC

                          """;

            var values = db.Query<SensorData>(dbQuery, buffered: true).ToList();

            return values;
        }

        /// <summary>
        /// Unlike the age()-based queries, BETWEEN also caps at now(), so readings stamped in the
        /// future are excluded here.
        /// </summary>
        public List<SensorData> GetMostRecentSensorData(IDbConnection db)
        {
            var dbQuery = """

                                SELECT *
                                FROM synergyjoin.sensordata
                                WHERE sensortime BETWEEN now() - INTERVAL '1 hour' and now()
                                ORDER BY sensortime DESC
                          """;

            var values = db.Query<SensorData>(dbQuery, buffered: true).ToList();

            return values;
        }

        /// <summary>
        /// The integer is written straight into the interval literal. For example, 30 gives
        /// INTERVAL '30 days', which deletes readings more than 30 days older than the database
        /// clock.
        /// </summary>
        public void DeleteOldSensorData(IDbConnection db, int dataRetentionDays)
        {
            var dbQuery = $"""

                                DELETE FROM synergyjoin.sensordata WHERE age(now(), sensortime) > INTERVAL '{dataRetentionDays} days'
                          """;

            db.Execute(dbQuery);
        }

    }

    /// <summary>
    /// Shows the reading's time, value and owning calendar and meeting in the debugger instead of
    /// the type name.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{SensorTime} {Value} {CalendarId} {ScheduledMeetingId}")]
    public class SensorData
    {
        /// <summary>
        /// Dapper fills these properties from the SELECT * columns by matching names without regard
        /// to case.
        /// </summary>
        public string SensorId { get; set; }
        public DateTime SensorTime { get; set; }
        public string SensorType { get; set; }
        public string Value { get; set; }
        public string ValueKind { get; set; }
        public string CalendarId { get; set; }
        /// <summary>
        /// Null for readings not tied to a meeting, such as people-count rows accepted by the
        /// meeting queries.
        /// </summary>
        public string ScheduledMeetingId { get; set; }

    }
}
