/*
 * Runs once to fill the id and participantemails columns of scheduled meeting rows from their JSON
 * content.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s112_PopulateIdAndParticipantColumns : SimpleScriptBase
    {

        public override int Id
        {
            get { return 112; }
        }

        public override string Name
        {
            get { return "s112_PopulateIdAndParticipantColumns"; }
        }

        public override DatabasetypeEnum Databasetype
        {
            get { return DatabasetypeEnum.MainApplicationDB; }
        }

        public override bool IsRepeatable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Both updates touch only rows with an empty location whose target column is still NULL.
        /// ARRAY over jsonb_array_elements gives an empty array, not NULL, when participants is
        /// missing or empty. A participant without EmailAddress adds a NULL element, so
        /// [{EmailAddress:a},{}] becomes {a,NULL}.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
            UPDATE synergyjoin.legacydbstructure
            SET id = content->>'Id'
            WHERE location = ''
            AND id IS NULL;

            UPDATE synergyjoin.legacydbstructure 
            SET participantemails = ARRAY(SELECT jsonb_array_elements(legacydbstructure.content #> '{participants}') #>> '{EmailAddress}')
            WHERE location = ''
            AND participantemails IS NULL;";
            }
        }

        public s112_PopulateIdAndParticipantColumns(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
