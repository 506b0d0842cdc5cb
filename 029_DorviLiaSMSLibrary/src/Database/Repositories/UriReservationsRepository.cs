/*
 * Records which meeting holds a URI over a start and end window, and lets callers add, move,
 * remove, list and purge those reservations. Every SQL string is passed through
 * DbScriptTransformer.Transform before it runs. Methods taking an IDbConnection use the caller's
 * connection. The overloads without one open a connection from the factory and dispose it when
 * they return, so each of those calls stands alone and shares no transaction with other work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class UriReservationsRepository : IUriReservationsRepository
    {
        private ApplicationSettings ApplicationSettings { get; }
        private IDbConnectionFactory DbConnectionFactory { get; }

        private DBScriptTransformer DbScriptTransformer { get; }

        public UriReservationsRepository(ApplicationSettings applicationSettings,
            IDbConnectionFactory dbConnectionFactory, DBScriptTransformer dbScriptTransformer)
        {
            ApplicationSettings = applicationSettings;
            DbConnectionFactory = dbConnectionFactory;
            DbScriptTransformer = dbScriptTransformer;
        }

        /// <summary>
        /// No uniqueness check is made here, so adding the same meeting and URI twice gives two
        /// rows. Remove and Update then act on both rows.
        /// </summary>
        public void AddReservation(IDbConnection db, string meetingId, string uri, DateTime start, DateTime end)
        {
            var dbQuery = """

                                INSERT INTO synergyjoin.UriReservations
                                (
                                    meetingid,
                                    uri,
                                    reservationstart,
                                    reservationend,
                                    created
                                )
                                VALUES(@meetingid, @uri, @start, @end, now())
                          """;

            dbQuery = DbScriptTransformer.Transform(dbQuery);

            db.Execute(dbQuery,
                new { meetingid = meetingId, uri = uri, start = start, end = end });
        }

        /// <summary>
        /// Opens its own connection and disposes it after delegating to the overload below.
        /// </summary>
        public void RemoveReservation(string meetingId, string uri)
        {
            using IDbConnection dbConn = DbConnectionFactory.GetDbConnection();
            RemoveReservation(dbConn, meetingId, uri);
        }

        /// <summary>
        /// Deletes all rows for the meeting and URI pair. When no row matches, it does nothing and
        /// raises no error.
        /// </summary>
        public void RemoveReservation(IDbConnection db, string meetingId, string uri)
        {
            var dbQuery = """

                                DELETE FROM synergyjoin.UriReservations
                                WHERE meetingid = @meetingid AND uri = @uri
                          """;

            dbQuery = DbScriptTransformer.Transform(dbQuery);

            db.Execute(dbQuery, new { meetingid = meetingId, uri = uri });
        }

        public void UpdateReservation(string meetingId, string uri, DateTime start, DateTime end)
        {
            using IDbConnection dbConn = DbConnectionFactory.GetDbConnection();
            UpdateReservation(dbConn, meetingId, uri, start, end);
        }

        /// <summary>
        /// Changes the window of every matching row. If no reservation exists, it affects zero rows
        /// and inserts nothing.
        /// </summary>
        public void UpdateReservation(IDbConnection db, string meetingId, string uri, DateTime start, DateTime end)
        {
            var dbQuery = """

                                UPDATE synergyjoin.UriReservations
                                SET reservationstart = @start, reservationend = @end
                                WHERE meetingid = @meetingid AND uri = @uri
                          """;

            dbQuery = DbScriptTransformer.Transform(dbQuery);

            db.Execute(dbQuery, new { meetingid = meetingId, uri = uri, start = start, end = end });
        }

        /// <summary>
        /// Returns every reservation for the URI, past and future, in no defined order. Callers
        /// must check for overlapping windows themselves.
        /// </summary>
        public List<UriReservation> GetReservationsForUri(IDbConnection db, string uri)
        {
            var dbQuery = """

                                SELECT meetingid, uri, reservationstart, reservationend FROM synergyjoin.UriReservations
                                WHERE uri = @uri
                          """;

            dbQuery = DbScriptTransformer.Transform(dbQuery);

            return db.Query<UriReservation>(dbQuery, new { uri = uri }, buffered: true).ToList();
        }

        /// <summary>
        /// The cutoff is UtcNow minus ApplicationSettings.EndBuffer minutes minus a further 10
        /// minutes. For example, with EndBuffer 5 at 12:00 UTC, rows ending before 11:45 are
        /// deleted. The comparison is only meaningful if reservationend is stored in UTC.
        /// </summary>
        public void DeleteOldReservations()
        {
            using IDbConnection dbConn = DbConnectionFactory.GetDbConnection();

            var dbQuery = """

                                    DELETE FROM synergyjoin.UriReservations
                                    WHERE reservationend < @end
                              """;

            dbQuery = DbScriptTransformer.Transform(dbQuery);

            DateTime minDateTime = DateTime.UtcNow.AddMinutes(-1 * ApplicationSettings.EndBuffer).AddMinutes(-10);
            dbConn.Execute(dbQuery, new { end = minDateTime });
        }
    }

    /// <summary>
    /// Holds the four columns selected by GetReservationsForUri, mapped by name.
    /// </summary>
    public class UriReservation
    {
        public string MeetingId { get; set; }
        public string Uri { get; set; }
        public DateTime ReservationStart { get; set; }
        public DateTime ReservationEnd { get; set; }
    }
}
