/*
 * Creates the synergypitbull document tables, one for each name listed in the constructor, all
 * with the same layout. Each has a skynetlink text primary key, an id, a path as text and as
 * ltree, class names as a text array and as ltree, one hash per class name, created and modified
 * timestamps and a jsonb payload. The SQL is assembled once in the constructor and returned as is
 * by Script.
 */
using System.Text;

namespace DorviLia.Appliance.Core.Library.Database.PitbullScripts
{
    public class s500_CreatePitbullTables : SimpleScriptBase
    {
        private string Query;
        /// <summary>
        /// Returns the SQL for one table. It runs CREATE TABLE IF NOT EXISTS, then ADD COLUMN IF
        /// NOT EXISTS, so tables created before classhasharray existed gain it, then a backfill.
        /// Schema and table name are pasted in unquoted, so they must be valid identifiers.
        /// </summary>
        private string GenerateTableCreate(string schema, string tablename)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"CREATE TABLE IF NOT EXISTS {schema}.{tablename} (" 
				+ $"skynetlink text NOT NULL, "
				+ $"id text NOT NULL,"
				+ "localpathtext text, "
                + $"localpathltree ltree, "
                + $"classesarray text[] NOT NULL, "
                + $"classesltree ltree NOT NULL, "
				+ $"classhasharray int4[] NOT NULL, "
				+ $"createdat timestamp with time zone NOT NULL, "
                + $"modifiedat timestamp with time zone NOT NULL, "
				+ $"data jsonb NOT NULL, "
				+ $"constraint pk_{tablename} PRIMARY KEY (skynetlink));");

            //for backwards compatibility, create the hash if it's null
            sb.AppendLine($"ALTER TABLE {schema}.{tablename} ADD COLUMN IF NOT EXISTS classhasharray int4[]; ");
            // Touches only rows whose classhasharray is NULL and hashes each element of
            // classesarray with hashtext; for example, classesarray {a,b} yields a two-element
            // int4 array. Rows already filled are left as they are on reruns.
            sb.AppendLine($"UPDATE {schema}.{tablename} SET classhasharray = ARRAY(SELECT hashtext(d.key) FROM (SELECT * FROM unnest(classesarray)) AS d(key)) WHERE classhasharray IS NULL;");
            return sb.ToString();
        }
     

        public override int Id => 500;
        public override string Name => "s500_CreatePitbullTables";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        protected override string Script => Query;
        public s500_CreatePitbullTables(Bootstrap.BootstrapPersistentData bsd) : base(bsd)
        {
            // Query must be filled here because Script only returns it; the ltree columns need the
            // ltree extension in the target database.
            var sbq = new StringBuilder();
            sbq.Append(GenerateTableCreate($"synergypitbull", "base"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "rights"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "dependencies"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "cogitoergosum"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "general"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "userdata"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "calls"));
			sbq.Append(GenerateTableCreate($"synergypitbull", "huskies"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "rights"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "meetinggraphs"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "attendeegraphs"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "sensordata"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "meetinggraphindexs"));
            sbq.Append(GenerateTableCreate($"synergypitbull", "spool"));
            Query = sbq.ToString();
        }
    }
}
