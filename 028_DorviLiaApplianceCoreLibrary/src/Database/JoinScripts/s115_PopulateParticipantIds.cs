/*
 * Runs once to fill participantuniqueids and nativeid on scheduled meeting rows from their JSON
 * content.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s115_PopulateParticipantIds : SimpleScriptBase
    {

        public override int Id
        {
            get { return 115; }
        }

        public override string Name
        {
            get { return "s115_PopulateParticipantIds"; }
        }

        public override bool IsRepeatable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Only rows with an empty location and a NULL target column are changed. JSON keys are
        /// case-sensitive, so the lookups need exactly uniqueId and NativeID. A missing key gives
        /// NULL, and missing participants give an empty array.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
            UPDATE synergyjoin.legacydbstructure
            SET participantuniqueids = ARRAY(SELECT jsonb_array_elements(legacydbstructure.content #> '{participants}') #>> '{uniqueId}')
            WHERE location = ''
            AND participantuniqueids IS NULL;

            UPDATE synergyjoin.legacydbstructure
            SET nativeid = content->'meeting'->>'NativeID'
            WHERE location = ''
            AND nativeid IS NULL;
";
            }
        }

        public s115_PopulateParticipantIds(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
