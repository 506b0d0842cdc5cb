/*
 * Assembles, at construction, a repeatable grant script that gives the PitbullAuth user usage and
 * table rights in five fixed schemas. It also sets default privileges for tables the configured
 * DatabaseUserRole creates later in them. Because Query is built once in the constructor, Script
 * and Hash reflect the user name and role as they were at that moment.
 */
using System.Text;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database;

public class s901_DatabaseUserRights : SimpleScriptBase
{
	public override int Id => 901;
	public override string Name => nameof(s901_DatabaseUserRights);
	public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
	public override bool IsRepeatable => true;

	private string Query;

	public s901_DatabaseUserRights(BootstrapPersistentData bsd) : base(bsd)
	{
		string newUser = StaticConfigurations.PitbullAuth.Username;
		// The role is read from DatabaseMain without a null check. It and the user name are
		// inserted into the SQL unquoted, so both must be valid PostgreSQL identifiers as written.
		string databaserole = bsd.DatabaseMain.DatabaseUserRole;

		StringBuilder sb = new StringBuilder();

		sb.Append(GrantSchemaAccess("telvaro", newUser, databaserole));
		sb.Append(GrantSchemaAccess("synergyjoin", newUser, databaserole));
		sb.Append(GrantSchemaAccess("synergyconfig", newUser, databaserole));
		sb.Append(GrantSchemaAccess("synergyevents", newUser, databaserole));
		sb.Append(GrantSchemaAccess("synergypitbull", newUser, databaserole));

		Query = sb.ToString();
	}

	/// <summary>
	/// Returns five SQL lines per schema, each ending in AppendLine's Environment.NewLine; GetHash
	/// turns bare "\n" into "\r\n", so the hash is the same on Linux and Windows. The ALTER DEFAULT
	/// PRIVILEGES line applies only to tables userRole itself creates afterwards and covers no
	/// sequences.
	/// </summary>
	private string GrantSchemaAccess(string schemaname, string username, string userRole)
	{
		StringBuilder sb = new StringBuilder();

		sb.AppendLine($"GRANT USAGE ON SCHEMA {schemaname} TO {username};");
		sb.AppendLine($"GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA {schemaname} TO {username};");

		// Handle existing tables and sequences
		sb.AppendLine($"GRANT ALL PRIVILEGES ON ALL TABLES IN SCHEMA {schemaname} TO {username};");
		// Sequence rights let the user insert into tables whose keys come from serial or bigserial
		// defaults.
		sb.AppendLine($"GRANT ALL PRIVILEGES ON ALL SEQUENCES IN SCHEMA {schemaname} TO {username};");

		// Handle any tables created in the future
		sb.AppendLine($"ALTER DEFAULT PRIVILEGES FOR USER {userRole} IN SCHEMA {schemaname} GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO {username};");

		return sb.ToString();
	}

	protected override string Script => Query;
}
