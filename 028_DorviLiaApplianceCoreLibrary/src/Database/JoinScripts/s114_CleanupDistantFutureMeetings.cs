/*
 * Deletes meetings that end more than 180 days ahead, both from legacydbstructure rows with an
 * empty location and from telvaro.meeting.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s114_CleanupDistantFutureMeetings : SimpleScriptBase
    {

        public override int Id
        {
            get { return 114; }
        }

        public override string Name
        {
            get { return "s114_CleanupDistantFutureMeetings"; }
        }

        public override bool IsRepeatable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// now() is read at each run, so the cutoff moves: a meeting ending 181 days out is deleted
        /// and one ending in 179 days stays. Rows with a NULL endtime never match.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
            DELETE FROM synergyjoin.legacydbstructure WHERE LOCATION = '' AND endtime > now() + INTERVAL '180 days';
            DELETE FROM telvaro.meeting WHERE endtime > now() + INTERVAL '180 days';
";
            }
        }

        public s114_CleanupDistantFutureMeetings(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
