/*
 * Gives console setup tools a shared frame: a subclass supplies RunInner, callers invoke Run (or
 * ShowHelp when help is requested), and then Dispose. Console output from WriteLine and answers
 * from the prompts go through PushToLog, which appends timestamped lines to a shared buffer
 * guarded by LogLock. When logging is enabled, the constructor starts a thread that appends that
 * buffer to a file about every two seconds. Dispose sets the termination flag, calls DisposeInner,
 * and waits up to five seconds for the thread's final write, so Dispose must run for the tail of
 * the log to reach disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public abstract class AbstractManager : IDisposable
    {
        /// <summary>
        /// Result of ContinueQuit: y/yes gives YES, n/no gives NO, and a/abort gives ABORT.
        /// </summary>
        public enum ProcessFlow
        {
            YES,
            NO,
            ABORT
        }

        protected DorviLiaOsTypes OSType;
        private string _logFileName;                        // Input from constructor
        /// <summary>
        /// Set in the constructor to the log folder joined with the file name. LogFlushWorker
        /// replaces it with the bare file name if the first write fails.
        /// </summary>
        public string LogFileFullPath;                      // Saved at startup after creattion
        /// <summary>
        /// Stays null when logging is disabled, and Dispose checks for that before joining.
        /// </summary>
        private Thread LogFlusherThread = null;

        protected BootstrapPersistentData Bootstrap;        // Systemwide settings - loaded at startup
        protected string HorizontalLine = new string('-', 75);
        /// <summary>
        /// Pending log text. PushToLog appends to it and the flusher empties it, each only while
        /// holding LogLock.
        /// </summary>
        private StringBuilder LogStream = new StringBuilder();
        private object LogLock = new object();
        /// <summary>
        /// Set once by Dispose. The flusher loop polls it, leaves the loop and then does one last
        /// flush.
        /// </summary>
        private bool _IsTerminated = false;
        protected bool IsTerminated { get => _IsTerminated; private set => _IsTerminated = value; }
        /// <summary>
        /// Eight frames that move the star right and then back left, so cycling them gives a
        /// bouncing effect.
        /// </summary>
        protected string[] Spinner = { "(*----)", "(-*---)", "(--*--)", "(---*-)", "(----*)", "(---*-)", "(--*--)", "(-*---)" };
        protected string SpinnerDone = "(DONE )";
        protected int SpinnerCnt = 0;
        /// <summary>
        /// When true, Run rethrows exceptions from RunInner or ShowHelp instead of writing them to
        /// the console and the log.
        /// </summary>
        private bool ThrowError;

        protected void PrintSpinner(string title)
        {
            // The leading carriage return rewrites the same console line, so repeated calls
            // animate in place. After the eighth call SpinnerCnt wraps from 7 back to 0.
            Console.Write($"\r{Spinner[SpinnerCnt]} {title}...");
            SpinnerCnt = (SpinnerCnt + 1) % Spinner.Length;
        }

        protected AbstractManager(string logfilename, bool enablelog, DorviLiaOsTypes ostype, bool throwerror = false, bool loadservice = true, bool loadbootstrap = true)
        {
            ThrowError = throwerror;

            if (loadbootstrap)
            {
                // loadservice is ignore - it is always loaded atm
                Bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
            }
            else
            {
                // Builds the bootstrap settings from default values only, without reading a
                // bootstrap file.
                Bootstrap = CreateBootstrapinstanceWithDefaulValuesNoFileloading();
            }

            // Without logging, no flusher runs and LogFileFullPath stays null. PushToLog still
            // appends to LogStream, and nothing writes that buffer out or clears it.
            if (enablelog)
            {
                string logfolder = FilepathsHelper.GetLogFolder();
                _logFileName = logfilename;
                LogFileFullPath = Path.Combine(logfolder, _logFileName);
                LogFlusherThread = new Thread(LogFlushWorker);
                LogFlusherThread.Name = $"LogFlusher:{logfilename}";
                // A new Thread is a foreground thread by default, so this one keeps the process
                // alive until Dispose sets IsTerminated.
                LogFlusherThread.Start();
            }

            OSType = ostype;
        }

        private static BootstrapPersistentData CreateBootstrapinstanceWithDefaulValuesNoFileloading()
        {
            return new BootstrapPersistentData(Configfiles.DatabaseBootstrapRawFilehandler.ConstructorJustDefaultvalues());
        }

        /// <summary>
        /// Formats one help line. For example, toA("port", "n", "Listen port") gives two spaces,
        /// then "--port=&lt;n&gt;" padded to 19 characters, then ": Listen port". A blank argument
        /// yields "&lt;&gt;".
        /// </summary>
        protected string toA(string arg, string argument, string help)
        {
            string cargbase = "  ";
            if (string.IsNullOrWhiteSpace(argument))
            {
                argument = "";
            }
            string carg = $"--{arg}=<{argument}>";
            string chelp = $"{cargbase}{carg,-19}: {help}";

            return chelp;
        }

        /// <summary>
        /// Writes the banner to the console and also returns the same lines plus a trailing blank
        /// line, so callers can log or reuse it.
        /// </summary>
        protected string PrintProgramHeader(string title, bool clearonrun = false)
        {
            static string createstring(string word)
            {
                // Pads the word to 65 characters between the 5-character prefix and suffix. Longer
                // words are not cut, so the closing dashes shift right.
                return $"{"---- ",-5}{word,-65}{" ----",5}";
            }

            if (clearonrun)
            {
                Console.Clear();
            }

            Console.ResetColor();
            StringBuilder ret = new StringBuilder();

            string shortLine = HorizontalLine;

            ret.AppendLine(shortLine);
            Console.WriteLine(shortLine);

            // The year comes from UTC, so near the turn of the year it can differ from the local
            // year.
            ret.AppendLine(createstring($"Northwind Voice (c) {DateTime.UtcNow.Year} Northwind Voice Server"));
            Console.WriteLine(createstring($"Northwind Voice (c) {DateTime.UtcNow.Year} Northwind Voice Server"));

            ret.AppendLine(createstring(title));
            Console.WriteLine(createstring(title));

            ret.AppendLine(shortLine);
            Console.WriteLine(shortLine);
            ret.AppendLine("");

            return ret.ToString();
        }

        protected void WaitForKey(string question, bool forcecontinue = false)
        {
            Console.WriteLine(question);
            if (forcecontinue)
            {
                Console.WriteLine($"  Automatic continue");
                return;
            }
            // Reading a line only pauses until Enter is pressed. The text read is neither logged
            // nor returned.
            string input = Console.ReadLine()?.Trim().ToLower();

            // Don't log user input here
        }

        /// <summary>
        /// Loops until the trimmed, lower-cased answer is y, yes, n or no, and only these accepted
        /// answers are logged. With forceyes, "yes" is used without reading input. A null from
        /// ReadLine at end of input falls to the default case, so the prompt repeats.
        /// </summary>
        protected bool Continue(string question, string prompt, bool forceyes = false)
        {
            string inp;
            Console.WriteLine(question);

            while (true)
            {
                Console.Write($" - {prompt} (Y/N)?");
                if (forceyes)
                {
                    Console.WriteLine($"  Automatic confirm selection");
                    inp = "yes";
                }
                else
                {
                    inp = Console.ReadLine()?.Trim().ToLower();
                }
                switch (inp)
                {
                    case "y":
                    case "yes":
                        PushToLog($" - " + question + ": " + inp);
                        return true;
                    case "n":
                    case "no":
                        PushToLog($" - " + question + ": " + inp);
                        return false;
                    default:
                        Console.WriteLine("!! Bad input. Supported answers: y/yes/n/no");
                        break;
                }
            }
        }

        /// <summary>
        /// Same loop as Continue with an extra abort answer. Here forceyes takes "yes" without
        /// printing a confirmation line.
        /// </summary>
        protected ProcessFlow ContinueQuit(string question, string prompt, bool forceyes = false)
        {
            string inp;
            Console.WriteLine(question);

            while (true)
            {
                Console.Write($" - {prompt}, 'a' to abort (Y/N/a)?");

                if (forceyes)
                {
                    inp = "yes";
                }
                else
                {
                    inp = Console.ReadLine().Trim().ToLower();
                }

                switch (inp)
                {
                    case "y":
                    case "yes":
                        PushToLog($" - " + question + ": " + inp);
                        return ProcessFlow.YES;
                    case "n":
                    case "no":
                        PushToLog($" - " + question + ": " + inp);
                        return ProcessFlow.NO;
                    case "a":
                    case "abort":
                        PushToLog($" - " + question + ": " + inp);
                        return ProcessFlow.ABORT;
                    default:
                        Console.WriteLine("!! Bad input. Supported answers: y/yes/n/no");
                        break;
                }
            }
        }

        protected void WriteLine(string log)
        {
            WriteLine(log, false);
        }

        /// <summary>
        /// The console and the log get the same text, including the two-space indent.
        /// </summary>
        protected void WriteLine(string log, bool indent)
        {
            string ind = indent ? "  " : "";
            Console.WriteLine(ind + log);
            PushToLog(ind + log);
        }

        /// <summary>
        /// Each entry is an ISO 8601 round-trip UTC timestamp ("o" format) followed by the
        /// formatter's line. The lock keeps appends from landing between the flusher's write and
        /// its clear.
        /// </summary>
        protected void PushToLog(string log)
        {
            lock (LogLock)
            {
                LogStream.AppendLine(DateTime.UtcNow.ToString("o") + LogFormatterForOldJalviViaFormat.GenerateRawLogString("", "AbstractManager", nameof(PushToLog), log, Severity.DBG));
            }
        }

        /// <summary>
        /// While true, the flusher sleeps in one-second steps and writes nothing, and entries keep
        /// building up in LogStream.
        /// </summary>
        public bool IsLogSuspended { get; set; }

        private void LogFlushWorker()
        {
            try
            {
                // Appending an empty string creates or touches the file, so an unwritable path is
                // found before the loop starts.
                File.AppendAllText(LogFileFullPath, "");
            }
            catch
            {
                // Fallback case - put the log file in current folder instead
                string curdir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
                if (curdir != null)
                {
                    // WriteLine goes through PushToLog, so this message itself ends up in the
                    // fallback file.
                    WriteLine("Could not write to file: " + LogFileFullPath + ", using: " + Path.Combine(curdir, _logFileName));
                }
                // The bare name is relative, so it resolves against the process's current working
                // directory, which need not be the entry assembly's folder printed above.
                LogFileFullPath = _logFileName;
            }

            DateTime nextWrite = DateTime.UtcNow;
            while (!IsTerminated)
            {
                try 
                {
                    if (IsLogSuspended)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    // Writes at most about every two seconds, and the 10 ms sleep keeps the loop
                    // from spinning.
                    if (nextWrite.AddSeconds(2) < DateTime.UtcNow)
                    {
                        lock (LogLock)
                        {
                            // Writing and clearing happen under one lock, so no entry added
                            // between them is lost.
                            File.AppendAllText(LogFileFullPath, LogStream.ToString());
                            LogStream.Clear();
                        }
                        nextWrite = DateTime.UtcNow;
                    }
                    Thread.Sleep(10);
                } catch ( Exception ex ) {
                    Console.WriteLine($"LogFlushWorker failed with {ex.Message}");
                    // Any exception ends the loop, and the final flush below still runs after the
                    // break.
                    break;
                }
            }

            // Final flush
            lock (LogLock)
            {
                // Runs after IsTerminated is set and writes whatever was queued since the last
                // periodic write.
                File.AppendAllText(LogFileFullPath, LogStream.ToString());
                LogStream.Clear();
            }
        }

        /// <summary>
        /// Hook that Dispose calls before joining the flusher, so subclasses can still log during
        /// cleanup and have it written.
        /// </summary>
        public virtual void DisposeInner()
        {
        }

        public virtual void ShowHelp()
        {
        }

        /// <summary>
        /// runhelp selects ShowHelp instead of RunInner. If ThrowError was set at construction,
        /// exceptions from either are rethrown. Otherwise the full exception text goes to the
        /// console and the log, and Run returns normally.
        /// </summary>
        public void Run(Dictionary<string, string> arguments, bool runhelp)
        {
            try
            {
                if (runhelp)
                {
                    ShowHelp();
                }
                else
                {
                    RunInner(arguments);
                }
            }
            catch (Exception ex)
            {
                if (ThrowError)
                {
                    throw;
                }
                WriteLine($"{ex}");
            }
        }

        public void Dispose()
        {
            // The IsTerminated check makes repeated calls do nothing.
            if  (!IsTerminated)
            {
                IsTerminated = true;
                DisposeInner();
                if (LogFlusherThread != null)
                {
                    // Waits at most 5 seconds. If the flusher has not finished by then, Dispose
                    // returns anyway.
                    LogFlusherThread.Join(5000);
                }
            }
        }

        /// <summary>
        /// A non-empty argument value wins. A missing or empty one falls back to the environment
        /// variable of the same name, which may be null.
        /// </summary>
        protected string GetValue_fromArgumentsOrEnvironment(Dictionary<string, string> startupArguments, string key)
    {
        startupArguments.TryGetValue(key, out string ret);
        if (!string.IsNullOrEmpty(ret))
        {
            return ret;
        }
        // Not in arguments - ask environment 
        return Environment.GetEnvironmentVariable(key);
    }

    /// <summary>
    /// Called by Run whenever help is not requested.
    /// </summary>
    public abstract void RunInner(Dictionary<string, string> arguments);
}
}
