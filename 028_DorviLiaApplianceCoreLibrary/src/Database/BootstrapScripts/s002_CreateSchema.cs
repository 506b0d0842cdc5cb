/*
 * Bootstrap script 2 creates the schema named at construction; IF NOT EXISTS makes repeat runs
 * harmless, which suits IsRepeatable being true.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.BootstrapScripts;

public class s002_CreateSchema : SimpleScriptBase
{
    private string Schemaname { get; }
    
    
    public s002_CreateSchema(string schemaname, BootstrapPersistentData bsd) : base(bsd)
    {
        Schemaname = schemaname;
    }
    
    public override int Id => 2;
    public override string Name => nameof(s002_CreateSchema);
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.DBTYPE_NOT_APPLICABLE;
    public override bool IsRepeatable => true;

    /// <summary>
    /// The schema name is inserted unquoted, so it must be a plain Postgres identifier.
    /// </summary>
    protected override string Script => $"CREATE SCHEMA IF NOT EXISTS {Schemaname}";
}
