/*
 * Records the outcome of one migration script run: the script's id, name and hash, whether it
 * succeeded, how many rows it affected, its UTC start time, its duration and any error text.
 * Callers call Start before running the script and End after it, and End works out the duration
 * from the stored start time.
 */
using DorviLia.Core.Library.Log;
namespace DorviLia.Appliance.Core.Library.Database
{
    public class MigrationScriptResult
    {
        public int ScriptId { get; private set; }
        public string Name { get; private set; }
        public string Hash { get; private set; }

        public bool? Success { get; private set; }
        public int? RowsAffected { get; private set; }
        public DateTime? StartTime { get; private set; }

        public int? DurationMs { get; private set; } //in ms
        public string? ErrorMessage { get; private set; }

        /// <summary>
        /// Lets a query mapper create an instance and then fill the private setters from a stored
        /// row.
        /// </summary>
        public MigrationScriptResult()
        {
        }

        public MigrationScriptResult(IDbScript script)
        {
            this.ScriptId = script.Id;
            this.Name = script.Name;
            this.Hash = script.Hash;
        }
        
        public MigrationScriptResult(int scriptId, string scriptName, string scriptHash)
        {
            this.ScriptId = scriptId;
            this.Name = scriptName;
            this.Hash = scriptHash;
        }

        /// <summary>
        /// Stamps the UTC start and clears the duration, success and error fields, which End fills
        /// in later.
        /// </summary>
        public void Start()
        {
            this.StartTime = DateTime.UtcNow;
            this.DurationMs = null;
            this.Success = null;
            this.ErrorMessage = null;
        }

        public void End(bool success, int? rowsAffected, string errorMessage = null)
        {
            // If Start was never called, no duration is computed. Example: a run started 1.5 s
            // earlier gives 1500, because the cast drops fractions of a millisecond.
            if (this.StartTime.HasValue)
            {
                this.DurationMs = (int)(DateTime.UtcNow - this.StartTime.Value).TotalMilliseconds;
            }

            this.Success = success;
            this.RowsAffected = rowsAffected;
            this.ErrorMessage = errorMessage;
        }

    }
}
