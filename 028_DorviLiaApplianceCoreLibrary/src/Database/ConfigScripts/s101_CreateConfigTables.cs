/*
 * Creates and upgrades the synergyconfig tables that hold applications, pages, config sections,
 * config items, configuration sets with their per-item values, video system templates, device and
 * lobby certificates, and setup options. The class overrides SimpleScriptBase members to give the
 * SQL text with its id, name and target database. The constructor only hands the bootstrap data to
 * the base. The SQL runs as one text that creates tables, then adds columns, converts timestamp
 * columns and installs a trigger that announces published configuration sets. Most statements
 * guard themselves with IF NOT EXISTS, CREATE OR REPLACE or a preceding DROP, so the text can be
 * run again.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.ConfigScripts;

public class s101_CreateConfigTables : SimpleScriptBase
{
    public override int Id => 101;
    public override string Name => "s101_CreateConfigTables";
    /// <summary>
    /// Targets the main application database. Every table is placed in the synergyconfig schema,
    /// which the SQL never creates, so that schema must already exist.
    /// </summary>
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
    /// <summary>
    /// The text is built for reruns. CREATE TABLE IF NOT EXISTS and ADD COLUMN IF NOT EXISTS skip
    /// objects that are already there. The function is replaced, and the trigger is dropped before
    /// it is recreated, so a second run leaves one trigger instead of failing on a duplicate name.
    /// The ADD COLUMN lines repeat columns the CREATE TABLE definitions already have, so they only
    /// act on tables that existed earlier with fewer columns. Their place after the matching CREATE
    /// TABLE matters, because on a fresh database the plain ALTER TABLE statements would fail if
    /// the table did not exist yet.
    /// </summary>
    public override bool IsRepeatable => true;

    /// <summary>
    /// The trigger at the end fires before every insert or update of a configurationset row whose
    /// published is true, including updates to a row that was already published. It sends the set
    /// id as text on the config_published channel, and PostgreSQL delivers that notification when
    /// the transaction commits. RETURN NEW lets the row be written unchanged. The
    /// configurationsetdata primary key allows one value per config item per set. The lobbycerts
    /// default calls uuid_generate_v4, which must exist in the database when that table is created.
    /// </summary>
    protected override string Script => @"
            CREATE TABLE IF NOT EXISTS synergyconfig.application
            (
                applicationid smallint PRIMARY KEY,
                applicationname text NOT NULL
            );

            ALTER TABLE synergyconfig.application ADD COLUMN IF NOT EXISTS orderindex smallint NOT NULL DEFAULT 0;

            CREATE TABLE IF NOT EXISTS synergyconfig.page
            (
                pageid smallint PRIMARY KEY,
                pagetitle text NOT NULL,
                applicationid smallint,
                orderindex smallint
            );

            ALTER TABLE if exists synergyconfig.page add if not exists ishidden boolean NOT NULL default false;

            ALTER TABLE if exists synergyconfig.page add if not exists enabled boolean NOT NULL default true;

            CREATE TABLE IF NOT EXISTS synergyconfig.configsection
            (
                configsectionid integer PRIMARY KEY,
                title text NOT NULL,
                pageid smallint NOT NULL,
                orderindex integer
            );

            CREATE TABLE IF NOT EXISTS synergyconfig.config
            (
                configid integer PRIMARY KEY,
                label text NOT NULL,
                type text NOT NULL,
                required boolean NOT NULL,
                orderindex integer,
                configsectionid integer,
                selectoptions text,
                helptext text,
                lastupdated timestamptz,
                regexvalidation text,
                value jsonb,
                defaultvalue jsonb
            );
            ALTER TABLE synergyconfig.config
                ALTER COLUMN lastupdated TYPE timestamptz
                        USING lastupdated AT TIME ZONE 'UTC';

            ALTER TABLE synergyconfig.config ADD COLUMN IF NOT EXISTS defaultvalue jsonb;

            CREATE TABLE IF NOT EXISTS synergyconfig.configurationset
            (
	            configurationsetid SERIAL PRIMARY KEY,
                label text NULL,
                createdBy text NULL,
                triggeredFrom text NULL,
                published BOOLEAN NOT NULL DEFAULT false,
	            created timestamptz DEFAULT now()
            );

            ALTER TABLE synergyconfig.configurationset ADD COLUMN IF NOT EXISTS lastpublished timestamptz;
            ALTER TABLE synergyconfig.configurationset ADD COLUMN IF NOT EXISTS createdBy text NULL;
            ALTER TABLE synergyconfig.configurationset ADD COLUMN IF NOT EXISTS triggeredFrom text NULL;


             ALTER TABLE synergyconfig.configurationset
                ALTER COLUMN created TYPE timestamptz
                        USING created AT TIME ZONE 'UTC', ALTER COLUMN created set DEFAULT now();

               ALTER TABLE synergyconfig.configurationset
                ALTER COLUMN lastpublished TYPE timestamptz
                        USING lastpublished AT TIME ZONE 'UTC', ALTER COLUMN lastpublished set DEFAULT now();

            CREATE TABLE IF NOT EXISTS synergyconfig.configurationsetdata
            (
	            configurationsetid integer,
	            configid integer,
	            value jsonb,
	            PRIMARY KEY(configurationsetid, configid)
            );

            CREATE TABLE IF NOT EXISTS synergyconfig.vstemplates
            (
                id text PRIMARY KEY,
                name text NOT NULL,
                createdat timestamptz,
                lastupdated timestamptz,
                joinbyidmacro boolean,
                connectcontrolmacro boolean,
                gomacro boolean,
                lobbyautoadmit boolean,
                username text,
                password text,
                connectivitypreference integer[],
                defaulttemplate boolean,
                screensetup integer
            );

            ALTER TABLE synergyconfig.vstemplates ADD COLUMN IF NOT EXISTS lobbyautoadmit boolean NOT NULL DEFAULT FALSE;

            CREATE TABLE IF NOT EXISTS synergyconfig.devicecerts
            (
                videosystemid text PRIMARY KEY,
                certificate text NOT NULL,
                certificatepassword text,
                certificatecloudenvironment text,
                userprincipalname text,
                createdat timestamptz,
                modifiedat timestamptz
            );

            ALTER TABLE synergyconfig.devicecerts ADD COLUMN IF NOT EXISTS userprincipalname text;
            ALTER TABLE synergyconfig.devicecerts ADD COLUMN IF NOT EXISTS certificatepassword text;
            ALTER TABLE synergyconfig.devicecerts ADD COLUMN IF NOT EXISTS certificatecloudenvironment text;
            ALTER TABLE synergyconfig.devicecerts ADD COLUMN IF NOT EXISTS createdat timestamptz;
            ALTER TABLE synergyconfig.devicecerts ADD COLUMN IF NOT EXISTS modifiedat timestamptz;

            ALTER TABLE synergyconfig.vstemplates ADD COLUMN IF NOT EXISTS defaulttemplate boolean;
            ALTER TABLE synergyconfig.vstemplates ADD COLUMN IF NOT EXISTS screensetup integer;

            CREATE TABLE IF NOT EXISTS synergyconfig.lobbycerts (
              id TEXT DEFAULT uuid_generate_v4() PRIMARY KEY,
              userprincipalname TEXT NOT NULL,
              certificate TEXT NOT NULL,
              certificatePassword TEXT NULL,
              certificateCloudEnvironment TEXT NULL,
              createdAt timestamptz NOT NULL DEFAULT now(),
              modifiedAt timestamptz NOT NULL DEFAULT now()
            );

            CREATE TABLE IF NOT EXISTS synergyconfig.configsetupoptions
            (
                key text PRIMARY KEY NOT NULL,
                value jsonb NOT NULL
            );


            ALTER TABLE synergyconfig.configurationsetdata ADD COLUMN IF NOT EXISTS lastupdated timestamptz;

            ALTER TABLE synergyconfig.configurationsetdata
                ALTER COLUMN lastupdated TYPE timestamptz
                        USING lastupdated AT TIME ZONE 'UTC', ALTER COLUMN lastupdated set DEFAULT now();

            CREATE OR REPLACE FUNCTION synergyconfig.config_published_notify()
                RETURNS trigger AS
            $$
            BEGIN
                PERFORM pg_notify('config_published', NEW.configurationsetid::text);
                RETURN NEW;
            END;
            $$ LANGUAGE plpgsql;

            DROP TRIGGER IF EXISTS config_published_trigger ON synergyconfig.configurationset;
            CREATE TRIGGER config_published_trigger
            BEFORE INSERT OR UPDATE ON synergyconfig.configurationset
            FOR EACH ROW
            WHEN (NEW.published = True)
            EXECUTE FUNCTION synergyconfig.config_published_notify();

";

    /// <summary>
    /// Keeps no state of its own and passes the bootstrap data straight to the base constructor.
    /// </summary>
    public s101_CreateConfigTables(BootstrapPersistentData bsd) : base(bsd)
    {
    }
}
