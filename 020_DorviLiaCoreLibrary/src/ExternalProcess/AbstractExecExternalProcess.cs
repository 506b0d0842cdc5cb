/*
 * Base class that launches one external program chosen per operating system, captures its output
 * and reports its exit code. A subclass registers program locations with AddOsProgramPath,
 * supplies the PreRun and PostRun hooks, and then calls RunSyncronized, or RunAsyncronized to run
 * on a background thread. A run looks up the program for CurrentOs, calls PreRun, starts the
 * process with its streams redirected unless disableRedirects was set, waits, calls PostRun and
 * then sets IsDone. Standard error and standard output collect in two buffers under separate
 * locks, and GetAnyOutput drains both. Dispose kills a still-running process, and the finalizer
 * calls Dispose as well.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Core.Library.ExternalProcess;
public abstract class AbstractExecExternalProcess : IDisposable
{
    protected readonly ILogger Logger;
    /// <summary>
    /// Defaults to ".", which is resolved against this process's current directory when the child
    /// starts.
    /// </summary>
    private string CurrentWorkingDirectory;

    /// <summary>
    /// Added to the child's environment at start. SetEnvironmentVariables replaces this dictionary
    /// as a whole rather than merging into it.
    /// </summary>
    private Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();

    // Problem when more than one process is running and trying to get output to a string
    private readonly object ErrStrLock = new object();
    private readonly object StdStrLock = new object();

    /// <summary>
    /// Two days in milliseconds, 172,800,000, which still fits an int. WaitForProcess waits at most
    /// this long for the child to exit.
    /// </summary>
    private int ProcessWaitTimeout = (int)TimeSpan.FromDays(2).TotalMilliseconds;

    private List<string> Arguments;

    /// <summary>
    /// When true, no stream is redirected, so no output is captured and GetAnyOutput returns null.
    /// </summary>
    private bool _disableRedirects;
    /// <summary>
    /// When set, WaitForProcess reads standard output synchronously instead of through the
    /// data-received events, and standard error is not read at all. UseShellExecute stays false
    /// either way.
    /// </summary>
    protected bool UseShell;

    /// <summary>
    /// Stays null until RunSyncronized creates it. GetExitCode tolerates that state, but
    /// IsProcessRunning and SendCommand need a started run.
    /// </summary>
    private Process ProgramProcess = null!;
    private bool IsProgramProcessDisposed;

    /// <summary>
    /// Set only at the end of WaitForProcess. A run that throws earlier leaves it false, and
    /// nothing here resets it before a second run.
    /// </summary>
    public bool IsDone { get; private set; } = false;

    private List<string> DebugLogBuffer = new List<string>();
    private StringBuilder sbErrorOutput = new StringBuilder();
    private StringBuilder sbStandardOutput = new StringBuilder();
    public readonly bool DEBUG = false;
    /// <summary>
    /// Returned by GetExitCode when ExitCode cannot be read, for example before the process has
    /// started or while it is still running.
    /// </summary>
    public const int NO_EXITCODE = 89;

    /// <summary>
    /// Maps an OS to a (directory, file name) pair. Enum aliases share values, so an entry for
    /// Linux also serves Linux_Debian, LinuxDocker and the other Linux aliases.
    /// </summary>
    public Dictionary<DorviLiaOsTypes, KeyValuePair<string, string>> OsProgramLocation = new();

    protected DorviLiaOsTypes CurrentOs = DorviLiaOsTypes.NOT_FOUND;

    /// <summary>
    /// The list itself is stored, not a copy, so later changes the caller makes to it alter the
    /// command line.
    /// </summary>
    protected AbstractExecExternalProcess(ILogger logger, DorviLiaOsTypes currentOs, List<string> arguments, string cwd = ".", bool disableRedirects = false)
    {
        Logger = logger;
        CurrentOs = currentOs;
        Arguments = arguments;
        _disableRedirects = disableRedirects;
        DEBUG = false;
        CurrentWorkingDirectory = cwd;
    }

    protected AbstractExecExternalProcess(ILogger logger, DorviLiaOsTypes currentOs, string[] arguments, string cwd = ".")
        : this(logger, currentOs, new List<string>(arguments), cwd, false)
    {

    }

    public abstract void PreRun();
    public abstract void PostRun();

    /// <summary>
    /// A second call for the same OS replaces the earlier location.
    /// </summary>
    public void AddOsProgramPath(DorviLiaOsTypes OsType, string path, string program)
    {
        OsProgramLocation[OsType] = new KeyValuePair<string, string>(path, program);
    }

    /// <summary>
    /// Throws when CurrentOs has no entry, as happens for NOT_FOUND unless a subclass registered
    /// it.
    /// </summary>
    private KeyValuePair<string, string> GetOsDependentProgram()
    {
        if (OsProgramLocation.ContainsKey(CurrentOs))
        {
            return OsProgramLocation[CurrentOs];
        }
        else
        {
            throw new Exception($"Problem running external process! We are missing program location for {CurrentOs}");
        }
    }

    /// <summary>
    /// Does nothing before a process exists or after it has exited. Once the process is killed,
    /// WaitForProcess stops waiting and the run still goes through PostRun.
    /// </summary>
    public void AbortRunningProcess()
    {
        if (ProgramProcess != null && !ProgramProcess.HasExited)
        {
            ProgramProcess.Kill();
        }
    }

    public void SetArguments(List<string> arguments)
    {
        Arguments = arguments;
    }

    public void SetArguments(string[] arguments)
    {
        Arguments = new List<string>(arguments);
    }

    public void SetEnvironmentVariables(Dictionary<string, string> environmentVariables)
    {
        if (environmentVariables == null) return;
        EnvironmentVariables = environmentVariables;
    }

    public virtual void DebugPrint(string text)
    {
        Logger.JalviviaDebug(text);
    }

    /// <summary>
    /// Empty text is dropped. The buffer is cleared at the start of every run, so GetLogBuffer only
    /// returns entries from the latest run.
    /// </summary>
    protected void DebugLog(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (DEBUG)
        {
            DebugPrint(text);
        }
        DebugLogBuffer.Add(text);
    }

    public string[] GetLogBuffer()
    {
        return DebugLogBuffer.ToArray();
    }

    private void WaitForProcess()
    {
        // ReadToEnd blocks until the child closes standard output, so the loop normally appends
        // everything once and then ends on the empty read that follows.
        while (!_disableRedirects && UseShell)
        {
            var line = ProgramProcess.StandardOutput.ReadToEnd();
            if (string.IsNullOrEmpty(line))
            {
                break;
            }
            lock (StdStrLock)
            {
                sbStandardOutput.Append(line);
            }
        }

        // WaitForExit with a timeout does not wait for the asynchronous output events, but the
        // parameterless call does, so the buffers are complete before PostRun. If the timeout
        // passes, the run goes on with the child still running.
        if (ProgramProcess.WaitForExit(ProcessWaitTimeout))
        {
            ProgramProcess.WaitForExit();
        }

        //CHECK if DONE
        PostRun();

        // NO_EXITCODE (89) also counts as non-zero here, so a child still running after the
        // timeout gets logged too.
        if (GetExitCode() != 0)
        {
            DebugLog($"Done running with exit code ({GetExitCode()}) {GetCommandLineArgument()}");
        }
        IsDone = true;
    }

    /// <summary>
    /// For example, "/usr/bin" and "awk" with arguments ["\"{print}\"", "f"] give /usr/bin/awk
    /// "{print}" f. It throws just as GetOsDependentProgram does.
    /// </summary>
    public string GetCommandLineArgument()
    {
        var x = GetOsDependentProgram();
        return Path.Combine(x.Key, x.Value) + " " + string.Join(" ", Arguments);
    }

    /// <summary>
    /// Returns at once, so callers poll IsDone. The thread marks itself as background only after it
    /// starts running. Failures are logged, not rethrown.
    /// </summary>
    public void RunAsyncronized()
    {
        var oT = new Thread(delegate ()
        {
            Thread.CurrentThread.IsBackground = true;
            try
            {
                RunSyncronized();
            }
            catch (Exception ex)
            {
                Logger.JalviviaError(ex, $"Failed running process: {ex}");
            }
        });
        oT.Start();
    }

    /// <summary>
    /// PreRun runs before the start info is built, so a subclass can still change arguments or
    /// environment variables there.
    /// </summary>
    protected void RunSyncronized()
    {
        try
        {
            var x = GetOsDependentProgram();
            DebugLogBuffer.Clear();

            PreRun();
            ProgramProcess = new Process();
            // Setup event handlers
            if (!UseShell)
            {
                // These handlers run on thread-pool threads while GetAnyOutput may run on another
                // thread, hence the locks. At end of stream e.Data is null, and AppendLine then
                // adds only a line break.
                ProgramProcess.ErrorDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    lock (ErrStrLock)
                    {
                        sbErrorOutput.AppendLine(e.Data);
                    }
                });

                ProgramProcess.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    lock (StdStrLock)
                    {
                        sbStandardOutput.AppendLine(e.Data);
                    }
                });
            }

            ProgramProcess.StartInfo.FileName = Path.Combine(x.Key, x.Value);
            // Arguments are joined with single spaces and no quoting, so an argument containing
            // spaces must carry its own quotes, as CustomAwk does.
            ProgramProcess.StartInfo.Arguments = string.Join(" ", Arguments);
            // Must be false for stream redirection and for StartInfo.EnvironmentVariables to take
            // effect.
            ProgramProcess.StartInfo.UseShellExecute = false;
            ProgramProcess.StartInfo.RedirectStandardOutput = !_disableRedirects;
            ProgramProcess.StartInfo.RedirectStandardInput = !_disableRedirects;
            ProgramProcess.StartInfo.RedirectStandardError = !_disableRedirects;
            ProgramProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            ProgramProcess.StartInfo.CreateNoWindow = true;
            ProgramProcess.StartInfo.WorkingDirectory = CurrentWorkingDirectory;

            foreach (var kp in EnvironmentVariables)
            {
                // This dictionary starts with this process's environment, and Add throws for a
                // name already present, so the run ends up logged as failed.
                ProgramProcess.StartInfo.EnvironmentVariables.Add(kp.Key, kp.Value);
            }

            ProgramProcess.Start();

            if (!UseShell && !_disableRedirects)
            { // Start the asynchronous read of the output streams.
                // The asynchronous reads may only begin after Start and only on redirected
                // streams, otherwise they throw.
                ProgramProcess.BeginErrorReadLine();
                ProgramProcess.BeginOutputReadLine();
            }
            WaitForProcess();
        }
        catch (Exception ex)
        {
            Logger.JalviviaError(ex, $"Problem while running {GetCommandLineArgument()} - {ex}");
        }
    }

    public bool IsProcessRunning()
    {
        return !ProgramProcess.HasExited;
    }

    public int GetExitCode()
    {
        try
        {
            return ProgramProcess.ExitCode;
        }
        catch (Exception)
        {
            return NO_EXITCODE;
        }
    }

    /// <summary>
    /// DO NOT USE, DEPRECATED IS OLD ZIP, but still used by CLI logout
    /// </summary>
    public void SendCommand(string command)
    {
        if (!command.EndsWith(Environment.NewLine, StringComparison.Ordinal))
        {
            command += Environment.NewLine;
        }
        Logger.JalviviaDebug("Sending command " + command);
        ProgramProcess.StandardInput.WriteLine(command);
        Thread.Sleep(5);
    }

    /// <summary>
    ///  DO NOT USE, DEPRECATED IS OLD ZIP, but still used by CLI logout
    /// </summary>
    public string? GetAnyOutput()
    {
        // Error text comes before standard text. Each buffer is emptied under its own lock, so a
        // call returns only output that arrived since the previous call.
        string sbError, sbStd;
        lock (ErrStrLock)
        {
            sbError = sbErrorOutput.ToString();
            sbErrorOutput.Clear();
        }
        lock (StdStrLock)
        {
            sbStd = sbStandardOutput.ToString();
            sbStandardOutput.Clear();
        }

        var data = sbError + sbStd;
        // For example, output of "\n" alone, left by a null end-of-stream event, counts as empty
        // and gives null.
        if (HasZeroActualContent(data))
        {
            return null;
        }
        return data;
    }

    /// <summary>
    /// For example, " \r\n" becomes " " once line breaks are removed and counts as empty, while
    /// "a\n" does not.
    /// </summary>
    private static bool HasZeroActualContent(string text)
    {
        if (string.IsNullOrEmpty(text)) return true;

        // Remove all line break characters first, then check for whitespace
        if (string.IsNullOrWhiteSpace(Regex.Replace(text, @"\r\n?|\n|\r", "")))
        {
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        // The flag is set only when a process existed, so calling Dispose before any run leaves it
        // callable again. Errors from Kill and Dispose are swallowed.
        if (IsProgramProcessDisposed) return;
        if (ProgramProcess != null)
        {
            try
            {
                if (!ProgramProcess.HasExited) ProgramProcess.Kill();
            }
            catch { }
            try
            {
                ProgramProcess.Dispose();
            }
            catch { }
            IsProgramProcessDisposed = true;
        }
    }

    ~AbstractExecExternalProcess()                      // finalizer	
    {
        // Runs Dispose when the object is collected. After an explicit Dispose the flag turns this
        // into a no-op.
        Dispose();
    }
}
