/*
 * Runs once to rewrite each legacydbstructure fullpath so it starts at 'databases' and uses
 * forward slashes. When several old paths map to the same new one, it keeps only the most recently
 * modified row.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class s106_FixLegacyPaths : SimpleScriptBase
    {

        public override int Id
        {
            get { return 106; }
        }

        public override string Name
        {
            get { return "s106_FixLegacyPaths"; }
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
        /// Example: 'C:\data\databases\a\b' becomes 'databases/a/b', where E'\\' is a single
        /// backslash. Rows left out by DISTINCT ON keep their old path and are removed by the final
        /// DELETE. A path without 'databases' gets position 0, so substring returns the whole
        /// string. That result still does not start with 'databases', so the DELETE removes that
        /// row as well.
        /// </summary>
        protected override string Script
        {
            get
            {
                return @"
CREATE TEMPORARY TABLE temp_fullpath (fullpath text);

-- Trim the start of fullpath up until 'databases' and replace \ with /, and group by this in case there are to duplicates
-- Order by modified desc and select distinct so that we only take the most recently modified
INSERT INTO temp_fullpath 
    SELECT DISTINCT ON (replace(substring(fullpath FROM position('databases' in fullpath)), E'\\', '/')) fullpath
    FROM synergyjoin.legacydbstructure
    ORDER BY (replace(substring(fullpath FROM position('databases' in fullpath)), E'\\', '/')), modified DESC;


-- Remove start of fullpath up to 'databases' and replace \ with /
UPDATE synergyjoin.legacydbstructure SET fullpath = replace(substring(fullpath FROM position('databases' in fullpath)), E'\\', '/')
WHERE fullpath IN (
    SELECT fullpath FROM temp_fullpath
);

-- Delete any duplicates left behind, these will not have been changed so their fullpath doesn't start with 'databases'
DELETE FROM synergyjoin.legacydbstructure
WHERE position('databases' in fullpath) <> 1;

DROP TABLE temp_fullpath;";
            }
        }

        public s106_FixLegacyPaths(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
