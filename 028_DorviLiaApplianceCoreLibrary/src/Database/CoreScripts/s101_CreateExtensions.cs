using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    /// <summary>
    ///   This database manipulation tries to add extensions to the database. This is considered a manipulation and will involve superuser priviliges.
    /// </summary>

    public class s101_CreateExtensions: SimpleScriptBase
    {
        /// <summary>
        /// Shares Id 101 with s101_CreateCoreTables. It is registered through
        /// DatabaseExtensionHandling, not CoreDatabaseMigrations.
        /// </summary>
        public override int Id { get { return 101; } }
        public override string Name { get { return "s101_CreateExtensions"; } }

        public override bool IsRepeatable { get { return true; } }

        public s101_CreateExtensions(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        /// <summary>
        /// uuid-ossp supplies uuid_generate_v4, which is the default for
        /// telvaro.meeting.autoid. The IF NOT EXISTS guards let every rerun succeed.
        /// </summary>
        protected override string Script =>
          @"
            CREATE EXTENSION IF NOT EXISTS ""plpgsql"";

            CREATE EXTENSION IF NOT EXISTS ""uuid-ossp"";

            CREATE EXTENSION IF NOT EXISTS ""btree_gist"";

            CREATE EXTENSION IF NOT EXISTS ""ltree"";

            CREATE EXTENSION IF NOT EXISTS ""intarray"";
";
    }

    public class s102_DropExtensions : SimpleScriptBase
    {
        public override int Id { get { return 102; } }
        public override string Name { get { return "s102_DropExtensions"; } }

        public override bool IsRepeatable { get { return true; } }

        public s102_DropExtensions(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        protected override string Script => 
    @"
      DROP EXTENSION IF EXISTS ""dblink"";
";
    }
}
