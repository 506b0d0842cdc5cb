
/*
 * Defines a repeatable migration that creates synergyconnect.feedback, with a rating and an
 * optional comment of up to 200 characters per row. The CHECK lets Rating be 1 to 5 or NULL.
 * GatewayCallActivityId is required, but no foreign key backs it.
 */
namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2009TableConnectFeedback(Bootstrap.BootstrapPersistentData bsd) : SimpleScriptBase(bsd), IDbSqlScript
    {
        public override int Id => 2009;
        public override string Name => "S2009TableConnectFeedback";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        protected override string Script => /*sql*/@"CREATE TABLE IF NOT EXISTS synergyconnect.feedback (
    FeedbackKey BIGSERIAL PRIMARY KEY,
    Rating SMALLINT CHECK (Rating BETWEEN 1 AND 5),
    GatewayCallActivityId VARCHAR(255) NOT NULL,
    Comment VARCHAR(200) NULL,
    CreatedAt timestamptz NULL
);";
        public string SqlScript => Script;
    }
}
