using System.Data;
using Dapper;
using SkySql = DorviLia.Appliance.Core.Library.BaseSystem;

namespace DorviLia.Appliance.Core.Library.Database
{
    /// <summary>
    /// Records migration runs in {Schemaname}.migrations and reads them back. The schema name is
    /// inserted into the SQL text because identifiers cannot be bound as parameters.
    /// </summary>
    public class MigrationsRepository
    {
        public string Schemaname { get; }

        public MigrationsRepository(string schemaname)
        {
            Schemaname = schemaname;
        }

        /// <summary>
        /// Check if the database exists
        /// </summary>
        /// <param name="db">database connection</param>
        /// <param name="database">the database name</param>
        /// <returns>True if database exists, otherwise false</returns>
        public bool DatabaseExists(IDbConnection db, string database)
        {
            // When no row matches, QuerySingleOrDefault<bool> returns default(bool), so a missing
            // database reads as false.
            return
                db.QuerySingleOrDefault<bool>("SELECT true FROM pg_database WHERE datname = @dbname",
                    new {dbname = database});
        }

        /// <summary>
        /// Check if the migrations-table exists (that is sky.migrations)
        /// </summary>
        /// <param name="db">database connection</param>
        /// <returns>True if the migation-table exists, otherwise false</returns>
        public bool MigrationsTableExists(IDbConnection db)
        {
            // The table name is compared as the literal lowercase 'migrations'. When no row
            // matches, the result is false.
            return db.QuerySingleOrDefault<bool>(
                "SELECT true FROM information_schema.tables WHERE table_schema = @schemaname AND table_name = 'migrations'",
                new {schemaname = Schemaname});
        }
        
        /// <summary>
        /// Insert a migration into the sky.migration table
        /// </summary>
        /// <param name="db">database connection</param>
        /// <param name="migration">The migration to be inserted</param>
        /// <returns>Number of rows inserted (0 if unsuccessful)</returns>
        public int InsertMigrationResult(IDbConnection db, MigrationScriptResult? migration)
        {
            // A null result writes nothing and reports zero rows.
            if (migration == null)
                return 0;

            // Writes one row per call, so repeated runs of the same script add history rows
            // instead of replacing earlier ones.
            return db.Execute($@"INSERT INTO {Schemaname}.migrations (ScriptId, Name, Hash, Success, StartTime, DurationMs, RowsAffected, ErrorMessage) 
                                                VALUES (@ScriptId, @Name, @Hash, @Success, @StartTime, @DurationMs, @RowsAffected, @ErrorMessage)",
                new
                {
                    migration.ScriptId,
                    migration.Name,
                    migration.Hash,
                    migration.Success,
                    migration.StartTime,
                    migration.DurationMs,
                    migration.RowsAffected,
                    migration.ErrorMessage
                });
        }

        /// <summary>
        /// Get the last successful migration result for a given script (if any)
        /// </summary>
        /// <param name="db">database connection</param>
        /// <param name="script">the migration script info</param>
        /// <returns>MigrationScriptResult if found, otherwise null</returns>
        public MigrationScriptResult? GetResultLastRun(IDbConnection db, IDbScript script)
        {
            // QueryFirstOrDefault keeps only the newest row by StartTime. Rows that were never
            // started are excluded. The result is null when the script has no such row.
            return db.QueryFirstOrDefault<MigrationScriptResult>(
                $"SELECT * FROM {Schemaname}.migrations WHERE ScriptId = @ScriptId AND starttime IS NOT NULL ORDER BY StartTime DESC",
                new {ScriptId = script.Id});
        }
    }
}
