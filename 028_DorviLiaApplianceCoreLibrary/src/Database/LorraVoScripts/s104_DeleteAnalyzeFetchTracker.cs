/*
 * Removes, in a single non-repeatable run, the fetchtracker row of the application named
 * Analyze_oneAndOnly, clearing that application's recorded last ready id, last raw id and fetch
 * time.
 */
namespace DorviLia.Appliance.Core.Library.Database.LorraVoScripts
{
    public class s104_DeleteAnalyzeFetchTracker : SimpleScriptBase
    {
        public override int Id => 104;
        public override string Name => "s104_DeleteAnalyzeFetchTracker";
        public override bool IsRepeatable => false;


        protected override string Script => @"DELETE FROM synergyevents.fetchtracker WHERE application = 'Analyze_oneAndOnly';";
        public s104_DeleteAnalyzeFetchTracker(Bootstrap.BootstrapPersistentData bsd) : base(bsd) { }


    }
}
