/*
 * Builds, once in the constructor, the SQL text for repeatable migration 504, which tunes and
 * indexes tables in the synergypitbull schema. GenerateTableIndexCreate yields the same seven
 * statements for each listed table. GenerateSpecialIndexes adds three partial expression indexes
 * on the calls table. The concatenation is stored in Query and returned through Script. Every
 * CREATE uses IF NOT EXISTS, so on a rerun, or for a repeated table name, only the ALTER TABLE
 * takes effect again.
 */
using System.Text;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.PitbullScripts
{
    public class s504_CreatePitbullTablesIndexes : SimpleScriptBase
    {
        /// <summary>
        /// Filled by the constructor and returned unchanged by Script on every read.
        /// </summary>
        private string Query = null;

        /// <summary>
        /// For tablename "base" this emits, for example, idx_btree_base_id on synergypitbull.base;
        /// embedding the table name keeps index names distinct across tables. text_pattern_ops lets
        /// the btree indexes serve LIKE 'prefix%' matches on id and localpathtext. The GIST index
        /// serves ltree path operators on localpathltree. gist__int_ops comes from the intarray
        /// extension, which must be installed for the final statement to succeed.
        /// </summary>
        private string GenerateTableIndexCreate(string schema, string tablename)
        {
            var table = schema + "." + tablename;
            var sb = new StringBuilder();
            // Sets the parallel_workers storage parameter, so the planner may use 8 workers for
            // parallel scans of this table.
            sb.AppendLine($"ALTER TABLE {table} SET (parallel_workers = 8);");
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_btree_{tablename}_id ON {table} USING btree (id text_pattern_ops);");
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_btree_{tablename}_localpathtext ON {table} USING btree (localpathtext text_pattern_ops);");
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_gist_{tablename}_localpathltree ON {table} USING GIST (localpathltree);");
            // Descending btree indexes on the timestamps support newest-first ordering by
            // createdat and modifiedat.
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_btree_{tablename}_createdat_desc ON {table} (createdat DESC);");
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_btree_{tablename}_modifiedat_desc ON {table} (modifiedat DESC);");
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_gist_{tablename}_localpath_classhash ON {table} USING GIST(localpathltree, classhasharray gist__int_ops);");
            return sb.ToString();
        }
        /// <summary>
        /// Each index keys on a text value extracted from the JSON data column. It covers only rows
        /// whose ltree path lies under one top-level label and whose classhasharray contains both
        /// listed hashtext values. The planner uses it only for queries that repeat the same
        /// expression and an implying WHERE clause. The doubled braces in the interpolated strings
        /// produce the literal {Attributes,Data,...} path.
        /// </summary>
        private string GenerateSpecialIndexes(string schema)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_btree_callgraphindex_callnodeskynetlink ON {schema}.calls USING BTREE ((data#>>'{{Attributes,Data,callnodeskynetlink}}')) where localpathltree <@ 'index' and classhasharray @> ARRAY[hashtext('skynetobject'), hashtext('callgraphindex')];");
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_btree_participantgraph_callgraphlink ON {schema}.calls USING BTREE ((data#>>'{{Attributes,Data,callgraphlink}}')) where localpathltree <@ 'participantgraphs' and classhasharray @> ARRAY[hashtext('skynetobject'), hashtext('participantgraph')];");
            sb.AppendLine($"CREATE INDEX IF NOT EXISTS idx_btree_nodeparticipantcallrecord_callnodelink ON {schema}.calls USING BTREE ((data#>>'{{Attributes,Data,callnodelink}}')) where localpathltree <@ 'callnodes' and classhasharray @> ARRAY[hashtext('skynetobject'), hashtext('nodeparticipantcallrecord')];");

            return sb.ToString();
        }

        public override int Id => 504;
        public override string Name => "s504_CreatePitbullTablesIndexes";
        public override DatabasetypeEnum Databasetype { get => DatabasetypeEnum.MainApplicationDB; }
        public override bool IsRepeatable => true; 
        protected override string Script => Query;

        public s504_CreatePitbullTablesIndexes(BootstrapPersistentData bsd) : base(bsd)
        {
            // Tables are processed in the listed order. rights appears twice, and the second pass
            // only reissues the ALTER TABLE and no-op CREATE statements.
            var sb = new StringBuilder();
            sb.Append(GenerateTableIndexCreate("synergypitbull", "base"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "rights"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "dependencies"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "cogitoergosum"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "general"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "userdata"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "calls"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "huskies"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "rights"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "meetinggraphs"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "attendeegraphs"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "sensordata"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "meetinggraphindexs"));
            sb.Append(GenerateTableIndexCreate("synergypitbull", "spool"));
            sb.Append(GenerateSpecialIndexes("synergypitbull"));
            Query = sb.ToString();
        }
    }
}
