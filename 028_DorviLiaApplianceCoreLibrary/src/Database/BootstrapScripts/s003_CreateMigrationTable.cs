/*
 * Bootstrap script 3 creates the migrations table in the given schema. The table holds one row per
 * script run, with the script id, name, hash, success flag, start time, duration, rows affected
 * and error text. IF NOT EXISTS and the trailing ALTER let the script run again on an existing
 * table without failing.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.BootstrapScripts;


public class s003_CreateMigrationTable : SimpleScriptBase
{
    private string Schemaname { get; }
    
    public s003_CreateMigrationTable(string schemaname,BootstrapPersistentData bsd) : base(bsd)
    {
        Schemaname = schemaname;
    }
    
    public override int Id => 3;
    public override string Name => nameof(s003_CreateMigrationTable);
    public override DatabasetypeEnum Databasetype => DatabasetypeEnum.DBTYPE_NOT_APPLICABLE;
    public override bool IsRepeatable => true;

    /// <summary>
    /// The ALTER makes StartTime nullable on every run, whether the CREATE just built the table or
    /// found one already there.
    /// </summary>
    protected override string Script =>
        $@"
            CREATE TABLE IF NOT EXISTS {Schemaname}.migrations
            (
                Id serial NOT NULL PRIMARY KEY,
                ScriptId int NOT NULL,
                Name text NOT NULL,
                Hash text NOT NULL,
                Success boolean,
                StartTime timestamp with time zone NOT NULL,
                DurationMs int,
                RowsAffected int,
                ErrorMessage text
            );
    
            ALTER TABLE {Schemaname}.migrations ALTER COLUMN StartTime DROP NOT NULL;";
}
