
/*
 * Defines a repeatable migration that creates synergyconnect.profilephotos, keyed by email
 * address, with optional image bytes and an update time. The key is a plain varchar, so addresses
 * that differ only in letter case are stored as separate rows.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2011TableProfilePhotos(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2011;
        public override string Name => "S2011TableProfilePhotos";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.profilephotos (
  emailAddress varchar NOT NULL PRIMARY KEY,
  imageData bytea NULL,
  lastUpdated timestamptz NULL
);";
        public string SqlScript => Script;
    }
}
