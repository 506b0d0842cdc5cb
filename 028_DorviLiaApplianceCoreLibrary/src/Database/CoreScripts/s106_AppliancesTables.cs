/*
 * Migration 106 makes sure telvaro.appliances and telvaro.appliance_load exist in their current
 * shape. The constructor joins the two SQL texts into FullScript, which Script returns. Each part
 * first drops its table when an older layout is detected, then creates it only if absent.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s106_AppliancesTables : SimpleScriptBase
    {
        private string FullScript;

        /// <summary>
        /// The DO block drops appliances with CASCADE when the table exists but machine_name takes
        /// part in no constraint, as it does once it is the primary key; CASCADE also removes
        /// dependent objects such as the appliance_load foreign key. The closing ALTERs add columns
        /// to tables created before those columns existed.
        /// </summary>
        private string script_appliances = @"
            do $$
            begin
                IF (((SELECT count(1) FROM (SELECT distinct(table_name) FROM information_schema.columns where table_schema='telvaro' and table_name='appliances') AS found_table) > 0) AND (SELECT count(1) FROM (SELECT column_name FROM information_schema.constraint_column_usage where table_schema='telvaro' and table_name='appliances' and column_name='machine_name') AS machinename_is_pk) = 0) THEN
                    drop table telvaro.appliances cascade;
                END IF;
            end$$;

            CREATE TABLE IF NOT EXISTS telvaro.appliances 
            ( 
                created timestamp with time zone NOT NULL DEFAULT now(),
                updated timestamp with time zone NOT NULL DEFAULT now(),
                veldelor_version text, 
                machine_name text, 
                appliance_type text,
                roles text, 
                mac_address text NOT NULL,
                ip_address text NOT NULL, 
                services json, 
                database_context json,
                os_version text,
                total_processors integer, 
                total_cpucores integer,
                ram_in_gb numeric(8,2),
                dmg_state text,
                PRIMARY KEY (machine_name)
            );

            ALTER TABLE telvaro.appliances ADD COLUMN IF NOT EXISTS dmg_state text;
            ALTER TABLE telvaro.appliances ADD COLUMN IF NOT EXISTS debug_mode boolean;

            ";
        /// <summary>
        /// Dropped and recreated when the table lacks a machine_name column. Rows are keyed by
        /// machine and snapshot time, and deleting an appliances row deletes its load snapshots
        /// through ON DELETE CASCADE.
        /// </summary>
        private string script_appliance_load = @"
            do $$
            begin
                IF (((SELECT count(1) FROM (SELECT distinct(table_name) FROM information_schema.columns where table_schema='telvaro' and table_name='appliance_load') AS found_table) > 0) AND (SELECT count(1) FROM (SELECT column_name FROM information_schema.columns where table_schema='telvaro' and table_name='appliance_load' and column_name='machine_name') AS found_column) = 0) THEN
                    drop table telvaro.appliance_load cascade;
                END IF;
            end$$;

            CREATE TABLE IF NOT EXISTS telvaro.appliance_load
            ( 
                machine_name text NOT NULL,
                snapshot_time timestamp with time zone NOT NULL,
                cpu_usage_percentage float4 NOT NULL,
                ram_usage_percentage float4 NOT NULL,
                PRIMARY KEY (machine_name, snapshot_time),
                CONSTRAINT appliance_load_fk FOREIGN KEY (machine_name)
                    REFERENCES telvaro.appliances (machine_name) MATCH SIMPLE
                    ON UPDATE NO ACTION
                    ON DELETE CASCADE
            );
            ";

        public override int Id { get { return 106; } }
        public override string Name { get { return "s106_AppliancesTables"; } }
        /// <summary>
        /// Repeatable: every statement is guarded by IF EXISTS, IF NOT EXISTS or a layout check.
        /// </summary>
        public override bool IsRepeatable { get { return true; } }
        protected override string Script { get { return FullScript; } }
        public s106_AppliancesTables(BootstrapPersistentData bpd) : base(bpd)
        {
            // appliances must come first because appliance_load's foreign key references it.
            FullScript = script_appliances + script_appliance_load;
        }
    }
}
