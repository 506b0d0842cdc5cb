/*
 * Runs the .sql scripts in one folder against the main database on a recurring worker loop. Each
 * file gets a ScriptRunState, created on first sight and kept in a dictionary keyed by full path,
 * which decides when that script is due. After a pass the loop waits LowestWaitIntervalInMinutes,
 * which shrinks to the shortest script interval above 1 minute and drops to 0 after a permanent
 * failure, giving a 10-second pause instead. IsInStartup turns false after the first pass that
 * found a live connection, and BifrostWorker waits on that flag.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Log;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Bifrost
{
    public class DatabaseJanitor : RunAsThread
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly PostgresSQLRunner SQLRunner;
        private readonly DorviLiaOsTypes CurrentOs;

        private string SQLScriptsPath = "";

        /// <summary>
        /// 1440 minutes is one day. The value is only ever lowered here, so once a failure sets it
        /// to 0 it stays 0.
        /// </summary>
        public int LowestWaitIntervalInMinutes = 1440;
        public bool IsInStartup = true;
        private readonly Dictionary<string, ScriptRunState> ScriptStatus = new();

        /// <summary>
        /// A blank script path returns before the runner is created. SQLRunner then stays null, so
        /// WorkerLoop does nothing and IsInStartup never clears.
        /// </summary>
        public DatabaseJanitor( ILoggerFactory loggerFactory, DorviLiaOsTypes currentos, bool startSuspended, string SqlScriptPath = "") : base(loggerFactory.CreateLogger<DatabaseJanitor>(), "DatabaseJanitor",5, false, startSuspended, false)
        {
            if (string.IsNullOrWhiteSpace(SqlScriptPath))
            {
                return;
            }

            _loggerFactory = loggerFactory;
            CurrentOs = currentos;
                              
            SQLScriptsPath = SqlScriptPath;

            SQLRunner = new PostgresSQLRunner(_loggerFactory, CurrentOs,StaticConfigurations.GetDecryptedSystemBootstrap);                
        }

        /// <summary>
        /// Blocking wait on a thread, polling every 55 ms; it returns only once a pass has cleared
        /// IsInStartup.
        /// </summary>
        public void WaitForStartup()
        {
            while (IsInStartup)
            {
                Thread.Sleep(55);
            }
        }

        protected override void InnerTermination()
        {
            // Null-conditional because blank-path construction leaves SQLRunner null.
            SQLRunner?.Abort();
        }

        protected override void WorkerLoop()
        {
            // Without a live connection this call does nothing: no scripts run, there is no sleep,
            // and IsInStartup is left unchanged.
            if (SQLRunner != null && SQLRunner.IsConnectionAliveCached())
            {
                if (!RunJanitorScipts())
                {
                    _logger.JalviviaWarning("-- One or more scripts failed, Janitor FAILED");
                }
                _logger.JalviviaInformation($"Janitor will sleep for {LowestWaitIntervalInMinutes} minutes (until: {DateTime.UtcNow.AddMinutes(LowestWaitIntervalInMinutes)})");

               
                // After a failure pass the interval is 0, so the next pass comes after this
                // 10-second pause.
                if (LowestWaitIntervalInMinutes == 0)
                {
                    Thread.Sleep(1000 * 10); //Intervals are determined by runtime + this delay
                    IsInStartup = false;
                }
                else
                {
                    IsInStartup = false;
                    int waitInSeconds = 0;
                    while (!IsTerminated)
                    {
                        // The wait is counted in one-second steps so a terminate is noticed within
                        // about a second. For 60 minutes the break comes at 3601 seconds, since
                        // 3600 < 3601.
                        Thread.Sleep(1000); //To not sleep to long in case we recieve  Terminate command and locks for interval in mintues by seconds
                        waitInSeconds++;
                        if (LowestWaitIntervalInMinutes * 60 < waitInSeconds)
                        {
                            break; // You told time is up, leaving
                        }
                    }
                }
            }
        }

        private bool RunJanitorScipts()
        {
            bool hadfailure = false;

            if(!Directory.Exists(SQLScriptsPath))
            {
                // Creating the folder lets the empty GetFiles call that follows succeed instead of
                // throwing.
                Directory.CreateDirectory(SQLScriptsPath);
            }

            var scriptFiles = Directory.GetFiles(SQLScriptsPath, "*.sql");
            foreach (string scriptfilename in scriptFiles)
            {
                // A suspend or terminate stops the pass between scripts and reports only the
                // failures seen so far.
                if (IsSuspended || IsTerminated)
                {
                    return !hadfailure;
                }
                if(!ScriptStatus.ContainsKey(scriptfilename))
                {
                    // The ScriptRunState constructor throws for a name without a recognised
                    // prefix, and that exception is not caught here.
                    ScriptStatus.Add(scriptfilename, new ScriptRunState(scriptfilename, _logger));
                }

                var scriptState = ScriptStatus[scriptfilename];

                // Only intervals above 1 count, so onstart (-1) and custom 0 or 1 are ignored. An
                // hourly script lowers 1440 to 60.
                if(scriptState.IntervalInMinutes > 1 && scriptState.IntervalInMinutes < LowestWaitIntervalInMinutes)
                {
                    LowestWaitIntervalInMinutes = scriptState.IntervalInMinutes;
                }

                // IsDue also stamps LastRun with the current time when it returns true.
                if (scriptState.IsDue())                
                {
                    var result = SQLRunner.RunScript(scriptfilename, StaticConfigurations.GetDecryptedSystemBootstrap.DatabaseMain.DatabaseName);

                    switch (result)
                    {
                        case PostgresSQLRunner.SCRIPT_RUN_STATE.SUCCESS:
                            scriptState.SetSuccess();
                            break;
                        case PostgresSQLRunner.SCRIPT_RUN_STATE.FAILED_SHOULD_RETRY:
                            // A retryable failure leaves the state unchanged, so the script comes
                            // due again by IsDue's rules.
                            break;
                        case PostgresSQLRunner.SCRIPT_RUN_STATE.FAILED_PERMANTLY:
                            // With WasLastRunSuccess false, IsDue retries this script after 120
                            // seconds.
                            scriptState.SetFailed();
                            hadfailure = true;
                            _logger.JalviviaError($"RunJanitorScipts failed: " + scriptfilename);
                            break;
                        default:
                            break;
                    }




                }             
            }

            if(hadfailure)
            {
                LowestWaitIntervalInMinutes = 0;
            }

            return (!hadfailure);
        }
    }
}
