using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;
using static DorviLia.Appliance.Core.Library.ProgramStartupHelper;

namespace DorviLia.Appliance.Core.Library;


/// <summary>
/// Startup side effects happen in the constructor: the .envs file and database overrides are
/// applied, and Ctrl-C and process-exit handlers are hooked. Dispose unhooks the handlers.
/// </summary>
public class SynergyServicesStartupHelper : IDisposable
{
    public CancellationTokenSource Cancellationtokensource
    {
        get { return _cts; }
    }
    /// <summary>
    /// Which startup arguments are supported in this class and/or needs the service to handle. There is usually a continuation with customArgument-string to the standard ones.
    /// </summary>
    private readonly List<Tuple<string, string>> _supportedArguments;
    /// <summary>
    /// The arguments given to the application when starting up
    /// </summary>
    private readonly string[] _startupArguments;
    /// <summary>
    /// What arguments are initialized on startup, and if there is any values given or not (value can be empty).
    /// </summary>
    private readonly Dictionary<string, string> _startupArgumentsWithValues;

    /// <summary>
    /// Cancelled by Ctrl-C or by process exit, whichever comes first.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    private readonly bool _muteStartupAndShutdownLogs;

    /// <summary>
    /// Regardless of other notification. This will trigger when detecting EnvironmentExit; and can therefor be used to cancel like a MQ-queue-consumer (dont assume order against CancellationtokenSource being cancelled)
    /// </summary>
    public event ApplicationEndingHandler ApplicationIsEnding;

    public delegate void ApplicationEndingHandler(object sender, EventArgs e);


    /// <param name="versioninfo"></param>
    /// <param name="startupArguments"></param>
    /// <param name="customArguments">E.g. new Tuple&lt;string, string>("--someargname2 / -someargname2 / -saname2","Does something cool. Has to have 2 param with a value, one the 'variable name' and the other the 'value' of the variable")</param>
    /// <param name="loadEnvsFile"></param>
    /// <param name="muteStartupAndShutdownLogs">Some console.writelines are mute'd. But still available in logs which are more used in a production enviorment</param>
    public SynergyServicesStartupHelper(StaticVersionInfo versioninfo, string[] startupArguments, List<Tuple<string, string>> customArguments = null, bool loadEnvsFile = true, bool muteStartupAndShutdownLogs = false)
    {
        _startupArguments = startupArguments;
        _muteStartupAndShutdownLogs = muteStartupAndShutdownLogs;
        // The envs file is loaded first so the variables it sets are visible to both bootstrap
        // overrides below.
        if (loadEnvsFile)
        {
            IfEnvsFileExistsThenLoadAndSetEnvironmentVariables();
        }



        // Both overrides assign the same static. If both sources are defined, the individual
        // variables are applied last and win.
        OverrideBootstrapIfFoundInEnvironmentVariable();
        OverrideBootstrapIfFoundIndividualEnvironmentVariables();

        _supportedArguments = new List<Tuple<string, string>>
        {
            new Tuple<string, string>("--help / -help / -h", "Display this help"),
            new Tuple<string, string>("--debugging / -debugging", "Will pause on startup with an message and let you attach debugger. Is required when the service is blocked from running with the stop-service-file-feature (a file with the servicename in /tmp/donmordgud).")
        };
        // customArguments may be null. Entries are appended after the built-in help and debugging
        // entries.
        if (customArguments?.Count > 0)
        {
            foreach (var ca in customArguments)
            {
                _supportedArguments.Add(ca);
            }
        }

        // Hook up CTRL-C to cancel token source.
        Console.CancelKeyPress += Console_CancelKeyPress;
        // ProcessExit also cancels the token. It is the only path that raises ApplicationIsEnding.
        AppDomain.CurrentDomain.ProcessExit += OnApplicationExit;

        // Parsed once here. GetArgumentValue reads only this snapshot, not later changes.
        _startupArgumentsWithValues = ProgramStartupHelper.GetAllArgumentsThatHasAnValue(_startupArguments);
    }

    /// <summary>
    /// Check if file exists in same directory as the application (location of the dll/exe/binary) wiht filename  ".envs".
    /// If so; Load &amp; Apply environment variables as set in the file-content, as they are supplied directly to the moment process is running.
    /// </summary>
    private void IfEnvsFileExistsThenLoadAndSetEnvironmentVariables()
    {
        // Failure is written to the console only, never thrown, so startup continues without the
        // file.
        try
        {
            ContainerTools.LoadEnvsFileAndSetEnvironmentVariables();
        }
        catch (Exception e)
        {
            if (!_muteStartupAndShutdownLogs) Console.WriteLine($"Failed with '{e.Message}' when trying to load envs file");
        }
    }
    private void OnApplicationExit(object sender, EventArgs e)
    {
        if (!_muteStartupAndShutdownLogs) Console.WriteLine("EnvironmentExit detected; Will trigger gracefull shutdown by cancelling the application CancellationToken.");
        // Only the first cancellation raises ApplicationIsEnding. If Ctrl-C cancelled earlier, the
        // event is not raised on exit.
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
            NotifyThatApplicatioIsGoingDownFast(e);
        }
    }

    /// <summary>
    /// You can specify database connection details within an environment variable. Then the bootstrap requirement in databaseconnection for the application will
    /// not be relevant. This assumes the base64 encoded string of the normal database connection details if prefered as extra protection.
    /// </summary>
    private void OverrideBootstrapIfFoundInEnvironmentVariable()
    {
        // Any parse failure is only logged. The override keeps its previous value and startup
        // continues.
        try
        {
            var envValue = Environment.GetEnvironmentVariable("DATABASE_BOOTSTRAP_FROM_ENVIRONMENT");
            if (!string.IsNullOrWhiteSpace(envValue))
            {
                var bootstrapContent = BootstrapPersistentData.CreateDirectlyFromBootstrapContentString(envValue);
                StaticConfigurations.BootstrapPersistentDataOverride = bootstrapContent;
                if (!_muteStartupAndShutdownLogs) Console.WriteLine("Database connection info has been overridden with content from environment variable 'DATABASE_BOOTSTRAP_FROM_ENVIRONMENT'.");
            }
        }
        catch (Exception e)
        {
            if (!_muteStartupAndShutdownLogs) Console.WriteLine($"Failed with '{e.Message}' when trying to use overridden bootstrap from environment variable '{"DATABASE_BOOTSTRAP_FROM_ENVIRONMENT"}'.",e);
        }
    }

    /// <summary>
    /// You can specify database connection details within an environment variable. Then the bootstrap requirement in databaseconnection for the application will
    /// not be relevant. Different approach than using one environment variable to base64 encoded input.
    /// </summary>
    private void OverrideBootstrapIfFoundIndividualEnvironmentVariables()
    {
        try
        {

            var fromEnvs = new BootstrapEnvironmentMapper();
            // Applied only when every required variable is set. A partial set is ignored.
            if (fromEnvs.HasDefinedAllRequired())
            {

                var bootstrapContent = BootstrapPersistentData.CreateDirectlyFromBootstrapContentString(fromEnvs.GetBootstrapFileContentFromEnvironmentVariables());
                StaticConfigurations.BootstrapPersistentDataOverride = bootstrapContent;
                if (!_muteStartupAndShutdownLogs) Console.WriteLine("Database connection info has been overridden with content from individual environment variables.");
            }
        }
        catch (Exception e)
        {
            if (!_muteStartupAndShutdownLogs) Console.WriteLine("Failed with '" + e.Message + "' when trying to override bootstrap from individual environment variables.");
        }
    }

    private void NotifyThatApplicatioIsGoingDownFast(EventArgs e)
    {
        ApplicationIsEnding?.Invoke(this, e);
    }

    private void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
    {

        // e.Cancel is left false, so the runtime's default handling of the key still ends the
        // process after this handler.
        if (_cts.IsCancellationRequested)
        {
            if (!_muteStartupAndShutdownLogs) Console.WriteLine($"Received '{e.SpecialKey}'; but was already cancelled.");
        }
        else
        {
            if (!_muteStartupAndShutdownLogs) Console.WriteLine($"Received '{e.SpecialKey}'; setting cancelltoken to cancelled.");
            _cts.Cancel();
        }

    }

    /// <summary>
    /// Pass the name without dashes. "debugging" checks "--debugging", then "-debugging". Returns
    /// null when neither was given with a value.
    /// </summary>
    public string GetArgumentValue(string argumentKey)
    {
        string returnValue;
        if (!_startupArgumentsWithValues.TryGetValue($"--{argumentKey}", out returnValue))
        {
            _startupArgumentsWithValues.TryGetValue($"-{argumentKey}", out returnValue);
        }
        return returnValue;
    }
    /// <summary>
    /// Only detaches the handlers. The token source stays usable and is not cancelled here.
    /// </summary>
    public void Dispose()
    {
        Console.CancelKeyPress -= Console_CancelKeyPress;
        AppDomain.CurrentDomain.ProcessExit -= OnApplicationExit;
    }
}
