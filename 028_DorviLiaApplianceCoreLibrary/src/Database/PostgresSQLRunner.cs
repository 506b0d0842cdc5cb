/*
 * Runs SQL statements and script files through psql and gathers their output into a numbered log,
 * which is written to one file per script. RunStatement writes the statement to a temp file and
 * passes it to RunScript. RunScript starts an asynchronous psql process, polls it until it is
 * done, and maps the exit code to SUCCESS or FAILED. Output goes through PushToLog into a shared
 * buffer, and FlushLog writes that buffer out and clears it after each script. A separate cached
 * check reports whether the database server answers.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.BaseSystem;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

using SkySql = DorviLia.Appliance.Core.Library.BaseSystem.SqlBasicWrapper;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class PostgresSQLRunner
    {
        public enum SCRIPT_RUN_STATE
        {
            SUCCESS,
            FAILED
        };

        /// <summary>
        /// Holds the result of the last real connection check and is returned unchanged between
        /// checks.
        /// </summary>
        private bool WasSQLAlive = false;

        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<PostgresSQLRunner> _logger;
        private readonly DorviLiaOsTypes CurrentOs;

        /// <summary>
        /// Set by Abort and read by RunScript on each poll.
        /// </summary>
        private bool IsAborted = false;

        private BootstrapPersistentData Bootstrap;

        public PostgresSQLRunner(ILoggerFactory loggerFactory, DorviLiaOsTypes currentos, BootstrapPersistentData bsd)
        {
            this._loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<PostgresSQLRunner>();
            this.CurrentOs = currentos;
            Bootstrap = bsd;
        }

        /// <summary>
        /// Starts at the minimum UTC time, so the first call to IsConnectionAliveCached always runs
        /// a real check.
        /// </summary>
        private DateTime LastSQLCheck = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        /// <summary>
        /// Numbers the log entries. FlushLog does not reset it, so the numbering continues across
        /// scripts.
        /// </summary>
        int LogIndex = 1;
        StringBuilder OutputLog = new StringBuilder();

        public bool IsConnectionAliveCached()
        {
            //check db connection every 1 minute
            if (LastSQLCheck.AddMinutes(1) < DateTime.UtcNow)
            {
                // Stamping the time before the check means the next real check comes one minute
                // after this one began. Example: after a check at time t, every call until t plus
                // one minute gets the cached answer. A failed check also blocks the caller for 10
                // seconds before it returns false.
                LastSQLCheck = DateTime.UtcNow;
                if (!SkySql.IsServerAlive(Bootstrap, _loggerFactory.CreateLogger<SqlBasicWrapper>(), false))
                {
                    _logger.JalviviaWarning("Problem connecting to database, DatabaseJanitor will retry. ");
                    Thread.Sleep(10000);
                    WasSQLAlive = false;
                }
                else
                {
                    WasSQLAlive = true;
                }
            }

            return WasSQLAlive;
        }

        private string CreateTempFile(string sqlstatement)
        {
            // Files go into a fixed subdirectory of the system temp path, which is created here if
            // it is missing. Each file gets a random name.
            var dir = Path.Combine(Path.GetTempPath(), "donmordgud");
            var filename = Path.GetRandomFileName();
            var fullpath = Path.Combine(dir, filename);

            //make sure we are unique
            if (File.Exists(fullpath))
            {
                File.Delete(fullpath);
            }

            Directory.CreateDirectory(dir);

            File.WriteAllText(fullpath, sqlstatement);
            return fullpath;
        }

        private void RemoveTempFile(string fullpath)
        {
            if (File.Exists(fullpath))
            {
                File.Delete(fullpath);
            }
        }

        public SCRIPT_RUN_STATE RunStatement(string sqlstatement, string database)
        {
            // Once RunScript returns, the temp file is removed whether the run succeeded or
            // failed.
            var file = CreateTempFile(sqlstatement);
            _logger.JalviviaInformation("Running statement: " + sqlstatement);
            var state = RunScript(file, database);
            RemoveTempFile(file);
            return state;
        }

        public SCRIPT_RUN_STATE RunScript(string file, string database)
        {
            _logger.JalviviaInformation("Running file: " + file + " on " + database);
            var fileonly = Path.GetFileName(file);
            // One log per script file. For example, /tmp/x/abc.sql gives
            // /var/log/dorvilia_abc.sql.log.
            var logfile = Path.Combine("/", "var", "log", "dorvilia_" + fileonly + ".log");
            SCRIPT_RUN_STATE state;

            // The bootstrap data comes from StaticConfigurations and not from the Bootstrap field,
            // which only the connection check uses. Creating the process object starts psql.
            using (var psql = new PostgresRunScript(_loggerFactory.CreateLogger<PostgresRunScript>(), CurrentOs, StaticConfigurations.GetDecryptedSystemBootstrap, file))
            {
                int counter = 0;
                string lastlog = string.Empty;

                while (psql.IsDone == false)
                {
                    var wasnewlog = false;
                    var log = psql.GetAnyOutput();

                    // Output is logged only when it has changed since the last poll and is not
                    // empty, so polls with unchanged output add no entries.
                    if (lastlog != log)
                    {
                        if (!string.IsNullOrEmpty(log))
                        {
                            wasnewlog = true;
                        }
                    }
                    lastlog = log;
                    if (IsAborted)
                    {
                        psql.AbortRunningProcess();
                        state = SCRIPT_RUN_STATE.FAILED;
                    }

                    if (wasnewlog)
                    {
                        PushToLog(lastlog);
                    }

                    counter++;
                    // Polls every 10 ms until the process reports that it is done.
                    Thread.Sleep(10);

                }

                // The exit code alone decides the result: 0 gives SUCCESS. The full output is
                // logged once more together with that result.
                if (psql.GetExitCode() == 0)
                {
                    PushToLog(psql.GetAnyOutput());
                    PushToLog("Success: " + file);
                    state = SCRIPT_RUN_STATE.SUCCESS;
                }
                else
                {
                    PushToLog(psql.GetAnyOutput());
                    PushToLog("FAILED: " + file);
                    state = SCRIPT_RUN_STATE.FAILED;
                }
            }

            // Writing the log empties the buffer, so each log file holds only this script's
            // entries.
            FlushLog(logfile);
            return state;
        }

        private void PushToLog(string? log)
        {
            if (!string.IsNullOrEmpty(log))
            {
                
                // Each buffered entry gets a right-aligned number three characters wide and an ISO
                // 8601 UTC time, while the logger receives only the first 80 characters. Example:
                // entry 7 starts with "  7 [".
                var str = $"{LogIndex,3} [{DateTime.UtcNow.ToString("o")}] {log}";
                _logger.JalviviaInformation($"{LogIndex,3} {log.Substring(0,Math.Min(80,log.Length))}");
                OutputLog.AppendLine(str);
                LogIndex++;
            }
        }

        public void FlushLog(string filename)
        {
            _logger.JalviviaInformation($"{LogIndex,3} sql output log saved to {filename}");
            File.WriteAllText(filename, OutputLog.ToString());
            OutputLog.Clear();
        }

        public void Abort()
        {
            this.IsAborted = true;
        }
    }
}
