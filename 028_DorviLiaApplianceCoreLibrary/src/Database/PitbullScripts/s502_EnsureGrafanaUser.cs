/*
 * Creates the Grafana login from its configured credentials, gives it the main database's user
 * role and grants it all privileges on the main database.
 */
using System.Text;

namespace DorviLia.Appliance.Core.Library.Database.PitbullScripts
{
    public class s502_EnsureGrafanaUser : SimpleScriptBase
    {
        private string Query;
        public override int Id => 502;
        public override string Name => "s502_EnsureGrafanaUser";
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        protected override string Script => Query;
        public s502_EnsureGrafanaUser(Bootstrap.BootstrapPersistentData bsd) : base(bsd)
        {
            var username = StaticConfigurations.GrafanaAuth.Username;
            var password = StaticConfigurations.GrafanaAuth.Password;
            var sb2 = new StringBuilder();
            sb2.AppendLine("DO $$BEGIN");
            // The password is dollar-quoted with the $pbesc$ tag, so it must not contain that tag;
            // the username goes in unquoted and must be a plain identifier.
            sb2.AppendLine($"CREATE USER {username} WITH ENCRYPTED PASSWORD {"$pbesc$"}{password}{"$pbesc$"};");
            sb2.AppendLine($"GRANT {Bootstrap.DatabaseMain.DatabaseUserRole} TO {username};");
            // On an existing user, DUPLICATE_OBJECT is turned into a notice and the role GRANT in
            // the same block is skipped, while the database-level GRANT below runs each time.
            sb2.AppendLine($"EXCEPTION WHEN DUPLICATE_OBJECT THEN RAISE NOTICE 'not creating user {username} it already exists';");
            sb2.AppendLine("END$$;");
            sb2.AppendLine($"GRANT ALL PRIVILEGES ON DATABASE {Bootstrap.DatabaseMain.DatabaseName} TO {username};");
            Query = sb2.ToString();
        }
    }
}
