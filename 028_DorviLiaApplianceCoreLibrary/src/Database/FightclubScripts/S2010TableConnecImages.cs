
/*
 * Defines a repeatable migration that creates synergyconnect.connectimages, which holds the image
 * bytes for a theme, and deletes images that belong to themes that are not the newest for their
 * tenant.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2010TableConnecImages(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2010;
        public override string Name => "S2010TableConnecImages";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        /// <summary>
        /// connectthemeid is both the key and the foreign key, so each theme has at most one images
        /// row, and renaming or deleting a theme carries through to its row by cascade. The DELETE
        /// removes the images of any theme that has a newer theme for the same tenant. Newer means
        /// a later updatedat, or an equal updatedat with a later createdat. A NULL timestamp never
        /// compares as newer.
        /// </summary>
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.connectimages (
	connectthemeid varchar PRIMARY KEY,
	splashscreen bytea NULL,
	splashscreenhash text NULL,
	originalimage bytea NULL,
	logo bytea NULL,
  CONSTRAINT connectimages_connectthemes_fk FOREIGN KEY (connectthemeid)
  REFERENCES synergyconnect.connectthemes (connectthemeid) MATCH SIMPLE
  ON UPDATE CASCADE
  ON DELETE CASCADE
);
ALTER TABLE synergyconnect.connectimages ADD COLUMN IF NOT EXISTS originalimage bytea NULL;
ALTER TABLE synergyconnect.connectimages ADD COLUMN IF NOT EXISTS splashscreenhash text NULL;

-- Clean up duplicate images for themes that have the same tenantid
-- Keep images for the theme with the latest updatedat/createdat (which should be kept after S2008 cleanup)
DELETE FROM synergyconnect.connectimages 
WHERE connectthemeid IN (
  SELECT ci.connectthemeid 
  FROM synergyconnect.connectimages ci
  JOIN synergyconnect.connectthemes ct1 ON ci.connectthemeid = ct1.connectthemeid
  WHERE EXISTS (
    SELECT 1 
    FROM synergyconnect.connectthemes ct2 
    WHERE ct2.tenantid = ct1.tenantid 
      AND ct2.connectthemeid != ct1.connectthemeid
      AND (ct2.updatedat > ct1.updatedat OR (ct2.updatedat = ct1.updatedat AND ct2.createdat > ct1.createdat))
  )
);";
        /// <summary>
        /// Exposes the protected Script text through IDbSqlScript.
        /// </summary>
        public string SqlScript => Script;
    }
}
