/*
 * Defines one repeatable script that creates or updates the core tables of the main application
 * database: a job queue with a status enum, service registrations, token and IP caches, a
 * statistics cache and status data. Each statement is guarded by IF [NOT] EXISTS, CREATE OR
 * REPLACE or drop-then-create, so the same text can run against an empty schema or an existing
 * one. The SQL is supplied through the Script property, and the other members declare only its id,
 * name, target database and repeatability.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
  /// <summary>
  /// telvaro.dataadapterssubs is keyed by subscriptionid, so its bigserial id has no unique
  /// constraint. telvaro.bookingmacro has no key at all, so duplicate tokens are accepted.
  /// </summary>
  public class s101_CreateCoreTables : SimpleScriptBase
  {
    /// <summary>
    /// Id 101 is also used by s101_CreateExtensions, which DatabaseExtensionHandling registers in a
    /// different migration set.
    /// </summary>
    public override int Id => 101;
    public override string Name => nameof(s101_CreateCoreTables);

    /// <summary>
    /// Marks this script for the main application database; s103_CreateLicenseTable does not
    /// override this property.
    /// </summary>
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;

    /// <summary>
    /// A rerun executes every statement again, including the conversion of the added column and the
    /// recreation of the trigger and index.
    /// </summary>
    public override bool IsRepeatable { get { return true; } }

    public s101_CreateCoreTables(BootstrapPersistentData bsd) : base(bsd)
    {
    }

    /// <summary>
    /// The jobstatus enum is created only when pg_type has no type of that name in any schema. The
    /// job index is dropped before added becomes timestamptz, with old values read as UTC, and
    /// recreated afterwards. The videosystemip trigger has no FOR EACH ROW, so it fires once per
    /// statement and sends an empty payload on the videosystem_ipchange channel. Listeners
    /// therefore learn only that something changed. statusdata and statusdataidentifiers are
    /// created and then dropped later in the same text, leaving status_data. That table holds one
    /// row per (eventkey, eventtype, eventvalue) together with an occurrence count.
    /// </summary>
    protected override string Script =>
          @"
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_type WHERE typname = 'jobstatus') THEN
        	            CREATE TYPE telvaro.jobstatus AS ENUM
                        (
                            'waiting',
                            'taken',
                            'inprogress',
                            'done',
                            'error',
                            'timedout'
                        );
                END IF;
            END$$;

            DROP TABLE IF EXISTS telvaro.proxycerts;

            CREATE TABLE IF NOT EXISTS telvaro.job
            (
                jobid BIGSERIAL PRIMARY KEY,
                jobtype text NOT NULL,
                added timestamptz DEFAULT now(),
                jobstate telvaro.jobstatus DEFAULT 'waiting'::telvaro.jobstatus NOT NULL,
                payload text,
                machineid text,
                status text,
                jobresult text
            );

            ALTER TABLE telvaro.job ADD COLUMN IF NOT EXISTS machineid text;

            --Need to drop it, since we are changing the datatype
            DROP INDEX IF EXISTS telvaro.idx_jobstate_jobtype_added;

            ALTER TABLE telvaro.job ALTER COLUMN added
              TYPE TIMESTAMP WITH TIME ZONE
                USING added AT TIME ZONE 'UTC', ALTER COLUMN added set DEFAULT now();

            CREATE INDEX IF NOT EXISTS idx_jobstate_jobtype_added on telvaro.job (jobstate, jobtype, added);

            CREATE TABLE IF NOT EXISTS telvaro.services
            (
                serviceid text PRIMARY KEY,
                name text NOT NULL,
                type text NOT NULL,
                role text NOT NULL,
                server text NOT NULL,
                version text NOT NULL,
                lastseen timestamptz NOT NULL
            );

            ALTER TABLE telvaro.services ADD COLUMN IF NOT EXISTS machineid text NULL;
            ALTER TABLE telvaro.services ADD COLUMN IF NOT EXISTS licenseinfo jsonb NULL;
            ALTER TABLE telvaro.services ADD COLUMN IF NOT EXISTS configversion text NULL;
            ALTER TABLE telvaro.services ADD COLUMN IF NOT EXISTS operatingsystem text NULL;

            CREATE TABLE IF NOT EXISTS telvaro.webexrefreshtoken
            (
	            originalrefreshtoken text PRIMARY KEY,
	            latestrefreshtoken text NOT NULL,
	            updated timestamptz NOT NULL
            );

            CREATE TABLE IF NOT EXISTS telvaro.videosystemip
            (
                videosystemid text PRIMARY KEY,
                ipaddress text NOT NULL,
                updated timestamptz NOT NULL
            );

            CREATE OR REPLACE FUNCTION telvaro.videosystem_ipchange_notify()
                RETURNS trigger AS
            $$
            BEGIN
                PERFORM pg_notify('videosystem_ipchange', '');
                RETURN NEW;
            END;
            $$ LANGUAGE plpgsql;

            DROP TRIGGER IF EXISTS videosystem_ipchange_trigger ON telvaro.videosystemip;
            CREATE TRIGGER videosystem_ipchange_trigger
            BEFORE INSERT OR UPDATE ON telvaro.videosystemip
            EXECUTE FUNCTION telvaro.videosystem_ipchange_notify();

            CREATE TABLE IF NOT EXISTS telvaro.statisticaldatacache
            (
                id SERIAL PRIMARY KEY,
                created timestamptz,
                lastattempt timestamptz,
                sendattempts integer NOT NULL DEFAULT 0,
                errormessage text,
                datatype text,
                payload jsonb
            );

            CREATE TABLE IF NOT EXISTS telvaro.statusdata
            (
                id BIGSERIAL PRIMARY KEY,
                sourceapp text,
                valueidentifier text,
                value text,
                valuetype text,
                message text,
                firstoccurrence timestamptz,
                lastoccurrence timestamptz,
                occurrences int
            );

            CREATE INDEX IF NOT EXISTS idx_statusdata_valueidentifier_lastoccurrence ON telvaro.statusdata (valueidentifier, lastoccurrence);

            CREATE TABLE IF NOT EXISTS telvaro.dataadapterssubs (
                id bigserial NOT NULL,
                adaptername TEXT NOT NULL,
                instanceid TEXT NOT NULL,
                softwareversion TEXT NOT NULL,
                subscriptionid TEXT NOT NULL,
                added timestamptz NOT NULL,
                PRIMARY KEY (subscriptionid)
            );

            ALTER TABLE telvaro.statusdata
                DROP COLUMN IF EXISTS identifiers;

            CREATE TABLE IF NOT EXISTS telvaro.statusdataidentifiers
            (
                statusdataid BIGSERIAL,
                identifierkey text,
                identifiervalue text
            );

            CREATE INDEX IF NOT EXISTS idx_statusdataidentifiers_statusdataid ON telvaro.statusdataidentifiers (statusdataid);

            CREATE INDEX IF NOT EXISTS idx_key_value ON telvaro.statusdataidentifiers (identifierkey, identifiervalue);

            CREATE TABLE IF NOT EXISTS telvaro.bookingmacro
            (
                created_at TIMESTAMPTZ,
                token TEXT
            );

          DROP TABLE IF EXISTS telvaro.statusdata;
          DROP TABLE IF EXISTS telvaro.statusdataidentifiers;

          CREATE TABLE IF NOT EXISTS telvaro.status_data
          (
	          eventkey TEXT NOT NULL,
	          eventtype TEXT NOT NULL,
	          eventvalue TEXT NOT NULL,
	          eventmessage text,
	          firstoccurrence timestamptz NOT NULL,
	          lastoccurrence timestamptz NOT NULL,
	          occurrences int NOT NULL,
	          PRIMARY KEY (eventkey, eventtype, eventvalue)
          );

          CREATE INDEX IF NOT EXISTS idx_status_data_lastoccurrence ON telvaro.status_data (eventtype, lastoccurrence);
";
  }
}
