/*
 * Migration 112 creates telvaro.usagereport and the telvaro.reportlastused procedure that records
 * when an insight report was last used.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s112_CreateUsageReportTable : SimpleScriptBase
    {
        public override int Id { get { return 112; } }
        public override string Name { get { return nameof(s112_CreateUsageReportTable); } }
        public override bool IsRepeatable { get { return true; } }

        protected override string Script
        {
            get
            {
                // One index allows a single row per key and UTC calendar day of created; the
                // partial index allows a single lastusedtimestamp row per key. Calling
                // reportlastused('sales') inserts key 'insight.report.sales' once, and later calls
                // only set modified to now() through ON CONFLICT on the partial index. Any error
                // inside the procedure is discarded, so callers never see it fail.
                return @"CREATE TABLE IF NOT EXISTS telvaro.usagereport
(
  id bigserial PRIMARY KEY,
  key TEXT NOT NULL,
  value TEXT,
  valuetype TEXT NOT NULL, -- counter, lastusedtimestamp, text, integer
  created TIMESTAMPTZ NOT NULL,
  modified TIMESTAMPTZ NOT NULL
);

CREATE UNIQUE INDEX IF NOT EXISTS usagereport_key_createddate_idx ON telvaro.usagereport (key, ((created AT TIME ZONE 'UTC')::date));
CREATE UNIQUE INDEX IF NOT EXISTS usagereport_key_lastusedtimestamp_idx ON telvaro.usagereport (key) WHERE valuetype = 'lastusedtimestamp';

-- used in insight reports
CREATE OR REPLACE PROCEDURE telvaro.reportlastused(reportname text)
LANGUAGE plpgsql
AS $$
BEGIN
  INSERT INTO telvaro.usagereport(key, value, valuetype, created, modified)
  VALUES ('insight.report.' || reportname, NULL, 'lastusedtimestamp', now(), now())
  ON CONFLICT(key) WHERE valuetype = 'lastusedtimestamp'
  DO UPDATE
  SET modified = excluded.modified;
EXCEPTION
  WHEN OTHERS THEN
    NULL; -- Swallow any errors
END
$$;";
            }
        }

        public s112_CreateUsageReportTable(BootstrapPersistentData bpd) : base(bpd)
        {
        }
    }
}
