/*
 * Brings the synergyevents schema to its current shape in the main application database. It
 * creates a processing-status enum, text lookup tables of provider kinds and event kinds, the raw
 * and ready event tables, a state table, a users table, a raw-insert procedure and an allow list
 * pairing provider kinds with event kinds. Older databases are migrated off their provider and
 * eventtype columns onto providerkind and eventkind text columns. The script then drops those old
 * columns, the eventtype and provider enum types, the eventtypes and providers tables and several
 * retired routines. The whole script is one SQL string exposed through Script.
 */
namespace DorviLia.Appliance.Core.Library.Database.LorraVoScripts
{
    /// <summary>
    /// Besides creating objects, the script converts raw.added, ready.added and state.modified to
    /// TIMESTAMPTZ, reading the stored values as UTC. It also drops the state primary key and adds
    /// it again as (providerkind, type, key), after providerkind has been filled from the legacy
    /// provider column.
    /// </summary>
    public class s101_CreateEventsTables : SimpleScriptBase
    {
        /// <summary>
        /// s102_RandyNextGen builds indexes on raw.eventkind, raw.providerkind and ready.eventkind,
        /// which are created here, so this script has to have run on a database before that one can
        /// succeed.
        /// </summary>
        public override int Id => 101;
        /// <summary>
        /// Name repeats the class name exactly; nothing in this code ties the two together, so
        /// rename both together.
        /// </summary>
        public override string Name => "s101_CreateEventsTables";

       
        /// <summary>
        /// Targets the main application database, where the synergyevents schema lives;
        /// s102_RandyNextGen declares the same target.
        /// </summary>
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        /// <summary>
        /// Repeatable, so most statements are guarded: IF NOT EXISTS and IF EXISTS, ON CONFLICT DO
        /// NOTHING on seeded kinds, CREATE OR REPLACE for procedures, and DO blocks that copy
        /// legacy columns only while information_schema still lists them. The allow list is rebuilt
        /// on each run. TRUNCATE empties it, then populateallowedeventtypestable walks
        /// providerkinds and inserts pairs only for Pexip and Teams (CDR, Live), CiscoEndpoint
        /// (EndpointSensorData, EndpointCDR, Live), WebThings (IoTsensorData) and Mailbox
        /// (MailMessage). With the seeded kinds that gives 2+2+3+1+1 = 9 rows, and the other six
        /// providers get none.
        /// </summary>
        public override bool IsRepeatable => true;
        /// <summary>
        /// Order matters inside this string. On each table, legacy provider and eventtype values
        /// are copied into providerkind and eventkind before SET NOT NULL, because a freshly added
        /// column is null on existing rows and the constraint would fail; the old columns are
        /// dropped only after the copy. The processingstatus enum and both lookup tables must exist
        /// before raw and the REFERENCES clauses. Because raw.hash is UNIQUE, rawDataInsert's ON
        /// CONFLICT DO NOTHING skips a row whose hash is already stored without raising an error,
        /// so a caller cannot tell from the call whether its row was kept.
        /// </summary>
        protected override string Script => @"
        DO $$
        BEGIN
        IF NOT EXISTS (SELECT 1 FROM pg_type WHERE typname = 'processingstatus') THEN
	        CREATE TYPE synergyevents.processingstatus AS ENUM
                (
                    'notprocessed',
                    'taken',
                    'inprogress',
                    'done',
                    'error'
                );
        END IF;
        END$$;

       CREATE TABLE IF NOT EXISTS synergyevents.providerkinds
       (
       		providerkind TEXT PRIMARY KEY
       );

       INSERT INTO synergyevents.providerkinds (providerkind) VALUES
       			    ('Pexip'),
			        ('Videxio'),
			        ('CiscoCMS'),
			        ('Webex'),
			        ('Zoom'),
			        ('Teams'),
			        ('BlueJeans'),
			        ('WebThings'),
			        ('CiscoEndpoint'),
			        ('DHCPmanager'),
					('Mailbox') ON CONFLICT DO NOTHING;

		CREATE TABLE IF NOT EXISTS synergyevents.eventkinds
		(
			eventkind TEXT PRIMARY KEY
		);

		INSERT INTO synergyevents.eventkinds (eventkind) VALUES
					('CDR'),
		            ('Live'),
		            ('IoTsensorData'),
		            ('IPchange'),
		            ('EndpointSensorData'),
		            ('EndpointCDR'),
					('MailMessage') ON CONFLICT DO NOTHING;

        CREATE TABLE IF NOT EXISTS synergyevents.raw
        (
            rawid 		    BIGSERIAL PRIMARY KEY,
            rawdata 	    TEXT NOT NULL,
            step            TEXT NOT NULL,
            nextstep        TEXT DEFAULT 'none',
            source 		    TEXT NOT NULL,
            added		    TIMESTAMPTZ NOT NULL,
            hash		    TEXT NOT NULL,
            providedid      TEXT NULL,
            eventsubtype	TEXT NULL,
            datasetcomplete BOOLEAN DEFAULT false NOT NULL,
            processingstate synergyevents.processingstatus DEFAULT 'notprocessed'::synergyevents.processingstatus NOT NULL,
            CONSTRAINT hash_unique UNIQUE (hash)
        );

        ALTER TABLE synergyevents.raw ADD COLUMN IF NOT EXISTS additionaldata TEXT;

        ALTER TABLE synergyevents.raw DROP CONSTRAINT IF EXISTS  raw_providerkind_fkey;
        ALTER TABLE synergyevents.raw DROP CONSTRAINT IF EXISTS  raw_eventkind_fkey;
        ALTER TABLE synergyevents.raw ADD COLUMN IF NOT EXISTS providerkind TEXT REFERENCES synergyevents.providerkinds (providerkind) ON DELETE CASCADE;
        ALTER TABLE synergyevents.raw ADD COLUMN IF NOT EXISTS eventkind TEXT REFERENCES synergyevents.eventkinds (eventkind) ON DELETE CASCADE;

        ALTER TABLE synergyevents.raw ALTER COLUMN added TYPE TIMESTAMP WITH TIME ZONE USING added AT TIME ZONE 'UTC';

        --we need to populate eventkind and providerkind before we set NOT NULL constraint
        DO $$
        BEGIN
	    	IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'raw' AND column_name = 'provider') THEN
	        	UPDATE synergyevents.raw
	    			SET providerkind = provider::TEXT , eventkind  = eventtype::TEXT;
	    	END IF;
	    END $$;

        ALTER TABLE synergyevents.raw ALTER COLUMN providerkind SET NOT NULL;
       	ALTER TABLE synergyevents.raw ALTER COLUMN eventkind SET NOT NULL;

        --CREATE INDEX IF NOT EXISTS raw_processingstate_provider_idx ON synergyevents.raw (processingstate, provider);
        DROP INDEX IF EXISTS synergyevents.raw_processingstate_provider_idx;
        CREATE INDEX IF NOT EXISTS raw_processingstate_providerkind_idx ON synergyevents.raw (processingstate, providerkind);
        CREATE INDEX IF NOT EXISTS raw_providedid_idx ON synergyevents.raw (providedid);
        CREATE INDEX IF NOT EXISTS raw_added_idx ON synergyevents.raw(added);

        ALTER TABLE synergyevents.raw DROP COLUMN IF EXISTS eventtype;
        ALTER TABLE synergyevents.raw DROP COLUMN IF EXISTS provider;

        DROP TABLE IF EXISTS synergyevents.processing;

        CREATE TABLE IF NOT EXISTS synergyevents.ready
        (
            id 		    BIGSERIAL,
            rawid 		    BIGINT,
            readydata 	    TEXT NOT NULL,
            source 		    TEXT NOT NULL,
            added		    TIMESTAMPTZ NOT NULL,
            providedid      TEXT NULL,
            eventsubtype	TEXT NULL,
            PRIMARY KEY (rawid, providedid)
        );

        ALTER TABLE synergyevents.ready ADD COLUMN IF NOT EXISTS additionaldata TEXT;


        ALTER TABLE synergyevents.ready DROP CONSTRAINT IF EXISTS  ready_providerkind_fkey;
        ALTER TABLE synergyevents.ready DROP CONSTRAINT IF EXISTS  ready_eventkind_fkey;
        ALTER TABLE synergyevents.ready ADD COLUMN IF NOT EXISTS providerkind TEXT REFERENCES synergyevents.providerkinds (providerkind) ON DELETE CASCADE;
        ALTER TABLE synergyevents.ready ADD COLUMN IF NOT EXISTS eventkind TEXT REFERENCES synergyevents.eventkinds (eventkind) ON DELETE CASCADE;

       ALTER TABLE synergyevents.ready ALTER COLUMN added TYPE TIMESTAMP WITH TIME ZONE USING added AT TIME ZONE 'UTC';

       CREATE INDEX IF NOT EXISTS ready_added_idx ON synergyevents.ready (added);

       DO $$
        BEGIN
	        IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'ready' AND column_name = 'provider') THEN
		        UPDATE synergyevents.ready
		        	SET providerkind = provider::TEXT, eventkind = eventtype::TEXT;
	        END IF;
	    END $$;

	    ALTER TABLE synergyevents.ready ALTER COLUMN providerkind SET NOT NULL;
       	ALTER TABLE synergyevents.ready ALTER COLUMN eventkind SET NOT NULL;

	    ALTER TABLE synergyevents.ready DROP COLUMN IF EXISTS provider;
	    ALTER TABLE synergyevents.ready DROP COLUMN IF EXISTS eventtype;

        CREATE TABLE IF NOT EXISTS synergyevents.users
        (
            id UUID PRIMARY KEY,
            emailaddress TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS synergyevents.state
        (
            type TEXT NOT NULL,
            key TEXT NOT NULL,
            value JSONB,
            modified TIMESTAMPTZ NOT NULL
        );


        ALTER TABLE synergyevents.state DROP CONSTRAINT IF EXISTS  state_providerkind_fkey;
        ALTER TABLE synergyevents.state ADD COLUMN IF NOT EXISTS providerkind TEXT REFERENCES synergyevents.providerkinds (providerkind) ON DELETE CASCADE;

        DO $$
        BEGIN
	        IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'state' AND column_name = 'provider') THEN
		        UPDATE synergyevents.state
		        	SET providerkind = provider::TEXT;
	        END IF;
	    END $$;

	    ALTER TABLE synergyevents.state DROP CONSTRAINT IF EXISTS state_pkey;
	    ALTER TABLE synergyevents.state ADD PRIMARY KEY (providerkind, type, key);

	    ALTER TABLE synergyevents.state DROP COLUMN IF EXISTS provider;

       ALTER TABLE synergyevents.state ALTER COLUMN modified TYPE TIMESTAMP WITH TIME ZONE USING modified AT TIME ZONE 'UTC';

        DROP PROCEDURE IF EXISTS synergyevents.rawdatainsert(text, text, text, text, text, text, text, timestamp, text, text, text);

        CREATE OR REPLACE PROCEDURE synergyevents.rawDataInsert(
        _rawdata 	TEXT,
        _eventkind	TEXT,
        _step	    TEXT,
        _nextstep	TEXT,
        _providerkind TEXT,
        _source 	    TEXT,
        _hash		TEXT,
        _added       TIMESTAMPTZ,
        _providedid      TEXT,
        _eventsubtype	TEXT,
        _additionaldata TEXT
        )
        LANGUAGE plpgsql
        AS $$
        BEGIN
        INSERT INTO synergyevents.raw(rawdata, eventkind, step, nextstep, providerkind, source, hash, added, providedid, eventsubtype, additionaldata)
        VALUES(_rawdata, _eventkind,_step, _nextstep, _providerkind, _source, _hash, _added, _providedid, _eventsubtype, _additionaldata)
        ON CONFLICT DO nothing;
        END;
        $$;

        DROP ROUTINE IF EXISTS synergyevents.conditionalrawdatainsert;






        DROP ROUTINE IF EXISTS synergyevents.deleteeventrecord(_providedid text, _rawid bigint, _deleterawdata boolean);

        DROP PROCEDURE IF EXISTS synergyevents.janitorclean(integer, boolean);

        DROP PROCEDURE IF EXISTS synergyevents.janitorcleanolddata(integer);

        DROP ROUTINE IF EXISTS synergyevents.janitorclean_ready_appsubscriptions;


        DROP ROUTINE IF EXISTS synergyevents.copyrawtoprocessing;


        CREATE TABLE IF NOT EXISTS synergyevents.providers_allowedeventtypes (
            providerkind TEXT NOT NULL,
            eventkind TEXT NOT NULL
        );


       ALTER TABLE synergyevents.providers_allowedeventtypes DROP CONSTRAINT IF EXISTS  providers_allowedeventtypes_providerkind_fkey;
       ALTER TABLE synergyevents.providers_allowedeventtypes DROP CONSTRAINT IF EXISTS  providers_allowedeventtypes_eventkind_fkey;
       ALTER TABLE synergyevents.providers_allowedeventtypes ADD COLUMN IF NOT EXISTS providerkind TEXT REFERENCES synergyevents.providerkinds (providerkind) ON DELETE CASCADE;
       ALTER TABLE synergyevents.providers_allowedeventtypes ADD COLUMN IF NOT EXISTS eventkind TEXT REFERENCES synergyevents.eventkinds (eventkind) ON DELETE CASCADE;


        TRUNCATE synergyevents.providers_allowedeventtypes;
        DROP ROUTINE IF EXISTS synergyevents.populateallowedeventtypestable();

        CREATE OR REPLACE PROCEDURE synergyevents.populateallowedeventtypestable()
        LANGUAGE plpgsql
        AS $procedure$
            DECLARE
                prov TEXT;
            BEGIN
                FOR prov IN (SELECT providerkind FROM synergyevents.providerkinds) LOOP
                    IF prov  = 'Pexip' OR prov = 'Teams' THEN
                        INSERT INTO synergyevents.providers_allowedeventtypes(providerkind, eventkind) VALUES  (prov, 'CDR') ON CONFLICT DO NOTHING;
                        INSERT INTO synergyevents.providers_allowedeventtypes(providerkind, eventkind) VALUES  (prov, 'Live') ON CONFLICT DO NOTHING;
                    END IF;

                    IF prov = 'CiscoEndpoint' THEN
                        INSERT INTO synergyevents.providers_allowedeventtypes(providerkind, eventkind) VALUES  (prov, 'EndpointSensorData') ON CONFLICT DO NOTHING;
                        INSERT INTO synergyevents.providers_allowedeventtypes(providerkind, eventkind) VALUES  (prov, 'EndpointCDR') ON CONFLICT DO NOTHING;
                        INSERT INTO synergyevents.providers_allowedeventtypes(providerkind, eventkind) VALUES  (prov, 'Live') ON CONFLICT DO NOTHING;
                    END IF;

                    IF prov = 'WebThings' THEN
                        INSERT INTO synergyevents.providers_allowedeventtypes(providerkind, eventkind) VALUES  (prov, 'IoTsensorData') ON CONFLICT DO NOTHING;
                    END IF;

                    IF prov = 'Mailbox' THEN
                        INSERT INTO synergyevents.providers_allowedeventtypes(providerkind, eventkind) VALUES  (prov, 'MailMessage') ON CONFLICT DO NOTHING;
                    END IF;
                END LOOP;

            END;
        $procedure$;

        DO $$
        BEGIN
	        IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'providers_allowedeventtypes' AND column_name = 'provider') THEN
	        	ALTER TABLE synergyevents.providers_allowedeventtypes DROP COLUMN provider;
	            ALTER TABLE synergyevents.providers_allowedeventtypes DROP COLUMN eventtype;
	    	END IF;
        END$$;

        CALL synergyevents.populateallowedeventtypestable();

        ALTER TABLE synergyevents.providers_allowedeventtypes DROP CONSTRAINT IF EXISTS providers_allowedeventtypes_pkey;
        ALTER TABLE synergyevents.providers_allowedeventtypes ADD PRIMARY KEY (providerkind, eventkind);


        ALTER TABLE synergyevents.providers_allowedeventtypes ALTER COLUMN providerkind SET NOT NULL;
        ALTER TABLE synergyevents.providers_allowedeventtypes ALTER COLUMN eventkind SET NOT NULL;

        DROP ROUTINE IF EXISTS synergyevents.populateeventtypestable();
        DROP ROUTINE IF EXISTS synergyevents.populateproviderstable();

        ALTER TABLE synergyevents.providers_allowedeventtypes DROP COLUMN IF EXISTS eventtype;
        ALTER TABLE synergyevents.providers_allowedeventtypes DROP COLUMN IF EXISTS provider;

        DROP TABLE IF EXISTS synergyevents.eventtypes;
        DROP TABLE IF EXISTS synergyevents.providers;

        DROP TYPE IF EXISTS synergyevents.eventtype;
        DROP TYPE IF EXISTS synergyevents.provider;

";
		/// <summary>
		/// Passes the bootstrap data straight to SimpleScriptBase; the SQL text does not depend on
		/// it.
		/// </summary>
		public s101_CreateEventsTables(Bootstrap.BootstrapPersistentData bsd) : base(bsd) {}	
	}

}
