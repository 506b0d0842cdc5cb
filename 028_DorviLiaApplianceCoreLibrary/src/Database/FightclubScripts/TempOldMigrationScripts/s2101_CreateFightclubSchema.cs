/*
 * Builds the PostgreSQL DDL for the synergyconnect schema in the main application database: a
 * shared trigger function, the tables, and later column, type, index and constraint changes. Each
 * fragment sits in its own field, and the constructor joins them into FullScript, which Script
 * returns. Order matters: the schema comes first, the trigger function precedes every CREATE
 * TRIGGER, and each table precedes any table whose foreign key points at it. Fragments use IF NOT
 * EXISTS forms, drop-then-create triggers and existence-checked constraints, so a rerun brings an
 * existing database to the latest shape.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts.TempOldMigrationScripts;

public class s2101_CreateFightclubSchema : SimpleScriptBase
{
  /// <summary>
  /// Assembled in the constructor because a C# instance field initializer cannot read other
  /// instance fields such as the script fragments.
  /// </summary>
  private string FullScript;

  public override int Id => 2101;
  public override string Name => nameof(s2101_CreateFightclubSchema);
  public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
  public override bool IsRepeatable => true;
  protected override string Script => FullScript;

  private string script_schema =
$@"
        CREATE SCHEMA IF NOT EXISTS synergyconnect;{ScriptSeperator}";

  /// <summary>
  /// Trigger body shared by every table below that has ModifiedAt_utc. It stamps modifiedat_utc
  /// with the current UTC time only when some column changed. For an update that changes nothing,
  /// it returns OLD, so the timestamp stays as it was. The lower-case name still matches because
  /// PostgreSQL folds unquoted identifiers to lower case.
  /// </summary>
  private string script_functionUpdateModified =
$@"
            CREATE OR REPLACE FUNCTION update_modified_column()
            RETURNS TRIGGER AS $$
            BEGIN
            IF row(NEW.*) IS DISTINCT FROM row(OLD.*) THEN
                NEW.modifiedat_utc = timezone('utc'::text, now());
                RETURN NEW;
            ELSE
                RETURN OLD;
            END IF;
            END;
            $$ language 'plpgsql';{ScriptSeperator}";

  /// <summary>
  /// tenants.Id is the key that clientsecrets and heartbeats reference, while TenantId is a
  /// separate unique value. The upsert keeps one placeholder tenant; on a rerun, the conflict on Id
  /// only bumps its ModifiedAt_utc. Its 'unknown-tenant-id' is the value
  /// S2103DataMigrationGatewaySearchableColumns skips and the default of connectthemes.tenantid.
  /// The ALTER ... USING AT TIME ZONE 'UTC' steps, repeated for other tables, retype columns stored
  /// as plain timestamp to timestamptz, reading the old values as UTC. uuid_generate_v4() comes
  /// from the uuid-ossp extension, which must be available.
  /// </summary>
  private string script_tenants =
$@"CREATE TABLE IF NOT EXISTS synergyconnect.tenants (

    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    TenantId TEXT UNIQUE NOT NULL DEFAULT uuid_generate_v4(),
    CustomerName TEXT NOT NULL,
    ContractId TEXT UNIQUE NOT NULL,
    Active BOOLEAN DEFAULT FALSE,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now()
);

ALTER TABLE synergyconnect.tenants ADD COLUMN IF NOT EXISTS compacttenantid TEXT;

ALTER TABLE synergyconnect.tenants
ALTER COLUMN CreatedAt_utc TYPE timestamptz
        USING CreatedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN CreatedAt_utc set DEFAULT now();

ALTER TABLE synergyconnect.tenants
ALTER COLUMN ModifiedAt_utc TYPE timestamptz
        USING ModifiedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN ModifiedAt_utc set DEFAULT now();

INSERT INTO synergyconnect.tenants (Id, tenantId,CustomerName,ContractId,Active,CreatedAt_utc,ModifiedAt_utc)
  VALUES ('unknown-id', 'unknown-tenant-id', 'unknown-customer-name', 'unknown-contract-id', false,  current_timestamp, current_timestamp)
  ON CONFLICT (Id)
  DO UPDATE SET ModifiedAt_utc = current_timestamp;

DROP TRIGGER IF EXISTS update_tenants_modtime ON synergyconnect.tenants;
CREATE TRIGGER update_tenants_modtime BEFORE UPDATE ON synergyconnect.tenants FOR EACH ROW EXECUTE PROCEDURE  update_modified_column();{ScriptSeperator}";

  /// <summary>
  /// Each secret value is unique and belongs to a tenant by tenants.Id; deleting the tenant deletes
  /// its secrets.
  /// </summary>
  private string script_clientsecrets =
$@"
            CREATE TABLE IF NOT EXISTS synergyconnect.clientsecrets (
                Id TEXT NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
                ClientSecret TEXT NOT NULL,
                TenantId TEXT REFERENCES synergyconnect.tenants(Id) ON DELETE CASCADE,
                CreatedAt_utc timestamptz DEFAULT now(),
                ModifiedAt_utc timestamptz DEFAULT now(),
                UNIQUE(ClientSecret)
            );
            ALTER TABLE synergyconnect.clientsecrets ALTER COLUMN CreatedAt_utc TYPE timestamptz
                USING CreatedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN CreatedAt_utc set DEFAULT now();

            ALTER TABLE synergyconnect.clientsecrets ALTER COLUMN ModifiedAt_utc TYPE timestamptz
                USING ModifiedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN ModifiedAt_utc set DEFAULT now();

            DROP TRIGGER IF EXISTS update_clientsecrets_modtime ON synergyconnect.clientsecrets;
            CREATE TRIGGER update_clientsecrets_modtime BEFORE UPDATE ON synergyconnect.clientsecrets FOR EACH ROW EXECUTE PROCEDURE  update_modified_column();{ScriptSeperator}";

  /// <summary>
  /// The $$ raw string only interpolates {{...}}, so nothing inside is substituted, and the
  /// separator is appended with +. CREATE TABLE gives a new database every column at once, while
  /// the ADD COLUMN IF NOT EXISTS lines upgrade tables built from an earlier column list. The GIN
  /// index on SipUri created near the top is dropped again near the end. A full run therefore
  /// leaves the two searchable-column indexes and the PlannedEndAt_utc index among those named
  /// here.
  /// </summary>
  private string script_gatewaycalls =
$$"""
CREATE TABLE IF NOT EXISTS synergyconnect.gatewaycalls
(
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    RetentionPolicy text, /* UNUSED */
    TenantId text NOT NULL,
    PlannedStartAt_utc timestamp with time zone,
    PlannedEndAt_utc timestamp with time zone,
    MeetingTypeIdentifier text,
    BufferStartSec int, /* UNUSED since October 2023 */
    BufferEndSec int, /* UNUSED since October 2023 */
    MeetingURL text,
    MeetingId text,
    MeetingPassword text,
    CommonDialUri text,
    EndpointDialUri text,
    CommonDialUriSearchable text,   /* Used when searching for provisioned call */
    EndpointDialUriSearchable text, /* Used when searching for provisioned call */
    Version int, /* UNUSED */
    Status text, /* UNUSED */
    SipUri text[], /* REPLACED by EndpointDialUri and CommonDialUri */
    SipAccessCode text[], /* UNUSED */
    GatewayStarted_utc timestamp, /* UNUSED */
    GatewayCallIsActive boolean default false,
    IsExternalOrganizer boolean default false,
    LiveCaptionsEnabled boolean default false
);

CREATE INDEX IF NOT EXISTS gatewaycalls_SipUri_idx ON synergyconnect.gatewaycalls USING GIN (SipUri); /* UNUSED when migrated data to RoomUri */

DROP TRIGGER IF EXISTS update_gatewaycalls_modtime ON synergyconnect.gatewaycalls;
CREATE TRIGGER update_gatewaycalls_modtime BEFORE UPDATE ON synergyconnect.gatewaycalls FOR EACH ROW EXECUTE PROCEDURE  update_modified_column();

ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS MeetingId text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS MeetingPassword text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS CommonDialUri text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS EndpointDialUri text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS IsExternalOrganizer boolean default false;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS LiveCaptionsEnabled boolean default false;

ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN PlannedStartAt_utc type timestamp with time zone;
ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN PlannedEndAt_utc type timestamp with time zone;

ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN CreatedAt_utc TYPE timestamptz
USING CreatedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN CreatedAt_utc set DEFAULT now();
ALTER TABLE synergyconnect.gatewaycalls ALTER COLUMN ModifiedAt_utc TYPE timestamptz
        USING ModifiedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN ModifiedAt_utc set DEFAULT now();

-- New searchable sipuri columns
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS CommonDialUriSearchable text;
ALTER TABLE synergyconnect.gatewaycalls ADD COLUMN IF NOT EXISTS EndpointDialUriSearchable text;
CREATE INDEX IF NOT EXISTS gatewaycalls_CommonDialUriSearchable_idx ON synergyconnect.gatewaycalls (CommonDialUriSearchable);
CREATE INDEX IF NOT EXISTS gatewaycalls_EndpointDialUriSearchable_idx ON synergyconnect.gatewaycalls (EndpointDialUriSearchable);
DROP INDEX IF EXISTS synergyconnect.gatewaycalls_CommonDialUri_idx;
DROP INDEX IF EXISTS synergyconnect.gatewaycalls_EndpointDialUri_idx;
DROP INDEX IF EXISTS synergyconnect.gatewaycalls_SipUri_idx;
CREATE INDEX IF NOT EXISTS gatewaycalls_PlannedEndAt_idx ON synergyconnect.gatewaycalls(PlannedEndAt_utc);

""" + ScriptSeperator;

  /// <summary>
  /// Drops gatewaycallmetadata and its data every time this script runs.
  /// </summary>
  private string script_gatewaycallmetadata =
$@"DROP TABLE IF EXISTS synergyconnect.gatewaycallmetadata;;{ScriptSeperator}";

  /// <summary>
  /// GatewayCallId may be null; when it is set, the foreign key ties the activity to a gatewaycalls
  /// row, and deleting that call deletes its activities. TenantId, DialedUri and the meeting
  /// columns are filled for older rows by
  /// S2104DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity from the linked call.
  /// </summary>
  private string script_gatewaycallactivity =
$$""""
CREATE TABLE IF NOT EXISTS synergyconnect.gatewaycallactivity
(
    Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
    TenantId text, -- This field should never be null, but since this column was introduced late, it can't be set as "not null" in db until we have migrated data. Maybe sometime in future we can set it to not null to make it clear.
    GatewayCallId text, -- This points to a prebooked call, but not all call sessions are prebooked, so it can be null.
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    Caller text,
    DialedUri text,
    MeetingTypeIdentifier text,
    MeetingURL text,
    MeetingId text,
    MeetingPassword text,
    SessionId text,
    InitiatedAt timestamp with time zone, -- First moment CONNECT saw this call
    ActualStartAt timestamp with time zone, -- Either the time media node was selected, or when the actual meeting was selected for a CONNECT GO call
    ActualEndAt timestamp with time zone,
    EndReason text,
    Mediahostname text,
    EndpointDisplayName text,
    UsedCommonDialUri boolean default false,
    CallDetails text,
    DualScreen boolean default false,
    ConnectGo boolean default false,
    CONSTRAINT gatewaycallactivity_gatewaycalls_fk FOREIGN KEY (gatewaycallId)
        REFERENCES synergyconnect.gatewaycalls (id) MATCH SIMPLE
        ON UPDATE NO ACTION
        ON DELETE CASCADE
);

DROP TRIGGER IF EXISTS update_gatewaycallactivity_modtime ON synergyconnect.gatewaycallactivity;
CREATE TRIGGER update_gatewaycallactivity_modtime BEFORE UPDATE ON synergyconnect.gatewaycallactivity FOR EACH ROW EXECUTE PROCEDURE  update_modified_column();

ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS UsedCommonDialUri boolean default false;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS EndpointDisplayName text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS CallDetails text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS DualScreen boolean default false;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS ConnectGo boolean default false;

ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS TenantId text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS DialedUri text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingTypeIdentifier text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingURL text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingId text;
ALTER TABLE synergyconnect.gatewaycallactivity ADD COLUMN IF NOT EXISTS MeetingPassword text;

ALTER TABLE synergyconnect.gatewaycallactivity ALTER COLUMN CreatedAt_utc TYPE timestamptz
        USING CreatedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN CreatedAt_utc set DEFAULT now();
ALTER TABLE synergyconnect.gatewaycallactivity ALTER COLUMN ModifiedAt_utc TYPE timestamptz
USING ModifiedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN ModifiedAt_utc set DEFAULT now();

CREATE INDEX IF NOT EXISTS gatewaycallactivity_ActualEndAt_idx ON synergyconnect.gatewaycallactivity(ActualEndAt);
CREATE INDEX IF NOT EXISTS gatewaycallactivity_GatewaycallId_idx ON synergyconnect.gatewaycallactivity(GatewaycallId);
CREATE INDEX IF NOT EXISTS gatewaycallactivity_TenantId_idx ON synergyconnect.gatewaycallactivity(TenantId);

"""" + ScriptSeperator;

  /// <summary>
  /// heartbeats.TenantId references tenants.Id, not tenants.TenantId, and cascades on delete. The
  /// table has no ModifiedAt_utc and so no trigger.
  /// </summary>
  private string script_heartbeats =
$@"
            CREATE TABLE IF NOT EXISTS synergyconnect.heartbeats
            (
                Id text NOT NULL DEFAULT uuid_generate_v4() PRIMARY KEY,
                TenantId text REFERENCES synergyconnect.tenants(Id) ON DELETE CASCADE,
                CreatedAt_utc timestamptz DEFAULT now()
            );
            ALTER TABLE synergyconnect.heartbeats ALTER COLUMN CreatedAt_utc TYPE timestamptz
            USING CreatedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN CreatedAt_utc set DEFAULT now();

            CREATE INDEX IF NOT EXISTS heartbeats_tenantid_idx ON synergyconnect.heartbeats(TenantId);
            CREATE INDEX IF NOT EXISTS heartbeats_created_idx ON synergyconnect.heartbeats(CreatedAt_utc);" + ScriptSeperator;

  /// <summary>
  /// There is no primary key; the unique pair (ContainerType, Hostname) allows one row per
  /// container type on each host. No separator is appended here, so the next fragment follows
  /// directly after the final semicolon.
  /// </summary>
  private string script_containers_status =
$@"  CREATE TABLE IF NOT EXISTS synergyconnect.containerstatus
  (
      Hostname Text NOT NULL,
      ContainerType TEXT NOT NULL,
      HostIp TEXT,
      Version TEXT,
      CreatedAt_utc timestamptz DEFAULT now(),
      LastSeenAt_utc timestamptz DEFAULT now(),
      CONSTRAINT unique_container_host UNIQUE (ContainerType, Hostname)
  );
ALTER TABLE synergyconnect.containerstatus ALTER COLUMN CreatedAt_utc TYPE timestamptz
USING CreatedAt_utc AT TIME ZONE 'UTC', ALTER COLUMN CreatedAt_utc set DEFAULT now();
ALTER TABLE synergyconnect.containerstatus ALTER COLUMN LastSeenAt_utc TYPE timestamptz
USING LastSeenAt_utc AT TIME ZONE 'UTC', ALTER COLUMN LastSeenAt_utc set DEFAULT now();";

  /// <summary>
  /// The UNIQUE in CREATE TABLE only applies to a new table. For an older table, the DO block
  /// checks information_schema and adds the constraint only when it is absent, since PostgreSQL's
  /// ADD CONSTRAINT has no IF NOT EXISTS form. Rows without a suffix then take their connectthemeid
  /// as suffix. Adding tenantid as NOT NULL with a default fills existing rows with
  /// 'unknown-tenant-id', so the ALTER works on a populated table.
  /// </summary>
  private string script_connect_themes =
$@"CREATE TABLE IF NOT EXISTS synergyconnect.connectthemes (
	connectthemeid varchar NOT NULL PRIMARY KEY,
	createdat timestamptz NULL,
	updatedat timestamptz NULL,
	createdby varchar NULL,
	suffix varchar NULL,
	backgroundcolor varchar NOT NULL,
	fontcolor varchar NOT NULL,
	accentcolor varchar NOT NULL,
	showconnectingdialog bool NOT NULL,
	CONSTRAINT unique_connectthemes_suffix UNIQUE (suffix)
);
ALTER TABLE synergyconnect.connectthemes ADD COLUMN IF NOT EXISTS suffix varchar NULL;

-- Conditionally add the unique constraint only if it doesn't exist
DO $$
BEGIN
  IF NOT EXISTS (
    SELECT 1
    FROM information_schema.table_constraints
    WHERE constraint_schema = 'synergyconnect'
    AND table_name = 'connectthemes'
    AND constraint_name = 'unique_connectthemes_suffix'
  ) THEN
    ALTER TABLE synergyconnect.connectthemes ADD CONSTRAINT unique_connectthemes_suffix UNIQUE (suffix);
  END IF;
END $$;

UPDATE synergyconnect.connectthemes SET suffix = connectthemeid WHERE suffix is null;
ALTER TABLE synergyconnect.connectthemes ADD COLUMN IF NOT EXISTS tenantid varchar DEFAULT 'unknown-tenant-id' NOT NULL;";

  /// <summary>
  /// The CHECK limits Rating to 1 through 5, but a null rating passes because the column allows
  /// null. GatewayCallActivityId has no foreign key, so feedback is not removed with its activity.
  /// </summary>
  private string script_connect_feedback = @"
      CREATE TABLE IF NOT EXISTS synergyconnect.feedback (
          FeedbackKey BIGSERIAL PRIMARY KEY,
          Rating SMALLINT CHECK (Rating BETWEEN 1 AND 5),
          GatewayCallActivityId VARCHAR(255) NOT NULL,
          Comment VARCHAR(200) NULL,
          CreatedAt timestamp with time zone NULL
      );
    ";

  /// <summary>
  /// connectthemeid is both key and foreign key, so a theme has at most one image row. ON UPDATE
  /// CASCADE follows a changed theme id, and deleting the theme deletes its images. This fragment
  /// must come after script_connect_themes.
  /// </summary>
  private string script_connect_images = @"
            CREATE TABLE IF NOT EXISTS synergyconnect.connectimages (
	            connectthemeid varchar PRIMARY KEY,
	            splashscreen bytea NULL,
	            logo bytea NULL,
              CONSTRAINT connectimages_connectthemes_fk FOREIGN KEY (connectthemeid)
              REFERENCES synergyconnect.connectthemes (connectthemeid) MATCH SIMPLE
              ON UPDATE CASCADE
              ON DELETE CASCADE
            );
            ALTER TABLE synergyconnect.connectimages ADD COLUMN IF NOT EXISTS originalimage bytea NULL;
            ";

  /// <summary>
  /// One photo row per email address.
  /// </summary>
  private string script_profile_photos = @"
            CREATE TABLE IF NOT EXISTS synergyconnect.profilephotos (
              emailAddress varchar NOT NULL PRIMARY KEY,
              imageData bytea NULL,
              lastUpdated timestamp with time zone NULL
              );";

  /// <summary>
  /// The DELETE must run before the constraint is added, because ADD CONSTRAINT ... CHECK validates
  /// existing rows and fails while any listed domain is still stored. After that, inserts of those
  /// domains are rejected. fromsipdomain is unique, so each domain maps to at most one tenantid.
  /// </summary>
  private string script_tenant_sipdomains = @"
            CREATE TABLE IF NOT EXISTS synergyconnect.tenantsipdomains (
	            id INT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
              fromsipdomain varchar,
	            tenantid varchar NULL,
	            CreatedAt_utc timestamptz DEFAULT now(),
              ModifiedAt_utc timestamptz DEFAULT now(),
	            UNIQUE(fromsipdomain)
	            );

            DELETE FROM synergyconnect.tenantsipdomains
            WHERE fromsipdomain IN ('webex.com', 'rooms.webex.com', 'usgov.webex.com', 'call.vg', 'joingw.com');

            DO $$
            BEGIN
              IF NOT EXISTS (
                SELECT 1 FROM information_schema.table_constraints
                WHERE constraint_schema = 'synergyconnect'
                AND table_name = 'tenantsipdomains'
                AND constraint_name = 'check_fromsipdomain_values'
              ) THEN
                ALTER TABLE synergyconnect.tenantsipdomains
                ADD CONSTRAINT check_fromsipdomain_values
                CHECK (fromsipdomain NOT IN ('webex.com', 'rooms.webex.com', 'usgov.webex.com', 'call.vg', 'joingw.com'));
              END IF;
            END $$;
              ";

  /// <summary>
  /// Placing tenants after clientsecrets, gatewaycalls after gatewaycallactivity, or connectthemes
  /// after connectimages would make that foreign key's CREATE TABLE fail on a fresh database.
  /// </summary>
  public s2101_CreateFightclubSchema(BootstrapPersistentData bsd) : base(bsd)
  {
    FullScript =
      script_schema +
      script_functionUpdateModified +
      script_tenants +
      script_clientsecrets +
      script_gatewaycalls +
      script_gatewaycallmetadata +
      script_gatewaycallactivity +
      script_heartbeats +
      script_containers_status +
      script_connect_themes +
      script_connect_feedback +
      script_connect_images +
      script_profile_photos +
      script_tenant_sipdomains;
  }

  /// <summary>
  /// This field is static, so it is set before any instance field initializer that embeds it runs.
  /// It puts a blank line between fragments, though several later fragments are joined without it.
  /// </summary>
  private static string ScriptSeperator = $"{Environment.NewLine}{Environment.NewLine}";
}
