/*
 * Creates the reportparameters table, with name, display name and value columns of up to 100
 * characters each, and grants the Grafana user all rights on it.
 */
namespace DorviLia.Appliance.Core.Library.Database.PitbullScripts
{
    public class s503_CreateReportParameters : SimpleScriptBase
    {
        private string Username;
        public override int Id => 503;
        public override string Name => "s503_CreateReportParameters";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;

        /// <summary>
        /// Script is an expression-bodied property, so the string concatenation runs each time it
        /// is read, using the Username the constructor stored from the Grafana configuration.
        /// </summary>
        protected override string Script => @"
            CREATE TABLE IF NOT EXISTS synergypitbull.reportparameters 
            (
                parametername varchar(100),
                parameterdisplayname varchar(100),
                parametervalue varchar(100)
            );
            GRANT ALL ON synergypitbull.reportparameters TO " + Username + @";
        ";

        public s503_CreateReportParameters(Bootstrap.BootstrapPersistentData bsd) : base(bsd) 
        {
            Username = StaticConfigurations.GrafanaAuth.Username;
        }
    }
}
