/*
 * Creates UriReservations, where each row books a uri for a meeting over a time span, and rebuilds
 * its no-overlap rule over timestamptz columns on every run.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s105_CreateUriReservationsTable : SimpleScriptBase
    {

        public override int Id
        {
            get { return 105; }
        }

        public override string Name
        {
            get { return "s105_CreateUriReservationsTable"; }
        }

        public override DatabasetypeEnum Databasetype
        {
            get { return DatabasetypeEnum.MainApplicationDB; }
        }

        public override bool IsRepeatable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The exclusion constraint rejects a row whose uri equals an existing row's uri while
        /// their TSTZRANGE spans overlap. Ranges are half-open, so a booking ending at 10:00 and
        /// another starting at 10:00 on the same uri both fit. Text equality inside a GIST
        /// constraint needs the btree_gist extension. The constraint is dropped before both columns
        /// are converted to timestamptz, with existing values taken through AT TIME ZONE 'UTC', and
        /// it is added back afterwards over the converted columns. The final ADD is unguarded but
        /// follows DROP CONSTRAINT IF EXISTS, so a rerun does not meet a duplicate name.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"

           ALTER TABLE IF EXISTS synergyjoin.UriReservations DROP CONSTRAINT IF EXISTS urireservations_migration_uri_tsrange_excl;

           DROP TABLE IF EXISTS synergyjoin.urireservations_old_ews CASCADE;

            CREATE TABLE IF NOT EXISTS synergyjoin.UriReservations
            (
                meetingid text NOT NULL,
                uri text NOT NULL,
                reservationstart timestamptz NOT NULL,
                reservationend timestamptz NOT NULL,
                created timestamptz NOT NULL,
                CONSTRAINT no_overlapping_times_for_uri EXCLUDE USING GIST (
                    uri WITH =,
                    TSTZRANGE(reservationstart, reservationend) WITH &&
                )
            );



          --This is so old customers will get the constraint with timestamptz. We can probably remove this in 2026 :-)
          ALTER TABLE synergyjoin.UriReservations DROP CONSTRAINT IF EXISTS no_overlapping_times_for_uri;

          ALTER TABLE synergyjoin.UriReservations ALTER COLUMN reservationstart
            TYPE TIMESTAMP WITH TIME ZONE
            USING reservationstart AT TIME ZONE 'UTC';

          ALTER TABLE synergyjoin.UriReservations ALTER COLUMN reservationend
            TYPE TIMESTAMP WITH TIME ZONE
            USING reservationend AT TIME ZONE 'UTC';

          ALTER TABLE IF EXISTS synergyjoin.urireservations ADD CONSTRAINT no_overlapping_times_for_uri EXCLUDE USING gist (uri WITH =, TSTZRANGE(reservationstart, reservationend) WITH &&);
";
            }
        }

        public s105_CreateUriReservationsTable(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
