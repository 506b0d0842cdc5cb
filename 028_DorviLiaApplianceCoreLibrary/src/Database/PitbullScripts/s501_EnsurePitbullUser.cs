/*
 * Creates the Pitbull login from the configured credentials, grants it the main database's user
 * role and then grants it all privileges on the main database.
 */
using System.Text;

namespace DorviLia.Appliance.Core.Library.Database.PitbullScripts
{
    public class s501_EnsurePitbullUser : SimpleScriptBase
    {
        private string Query;
        public override int Id => 501;
        public override string Name => "s501_EnsurePitbullUser";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        protected override string Script => Query;
        public s501_EnsurePitbullUser(Bootstrap.BootstrapPersistentData bsd) : base(bsd) 
        {
            var username = StaticConfigurations.PitbullAuth.Username;
            var password = StaticConfigurations.PitbullAuth.Password;
            var sb2 = new StringBuilder();
            sb2.AppendLine("DO $$BEGIN");
            // The password sits between $pbesc$ dollar quotes, so it needs no escaping as long as
            // it never contains that tag; the username is inserted bare and must be a valid
            // identifier.
            sb2.AppendLine($"CREATE USER {username} WITH ENCRYPTED PASSWORD {"$pbesc$"}{password}{"$pbesc$"};");
            sb2.AppendLine($"GRANT {Bootstrap.DatabaseMain.DatabaseUserRole} TO {username};");
            // If the user exists, CREATE USER raises DUPLICATE_OBJECT and the handler only raises
            // a notice, which also skips the role GRANT inside the block. The database GRANT after
            // END still runs on every execution.
            sb2.AppendLine($"EXCEPTION WHEN DUPLICATE_OBJECT THEN RAISE NOTICE 'not creating user {username} it already exists';");
            sb2.AppendLine("END$$;");
            sb2.AppendLine($"GRANT ALL PRIVILEGES ON DATABASE {Bootstrap.DatabaseMain.DatabaseName} TO {username};");
            Query = sb2.ToString();
        }
    }
}
