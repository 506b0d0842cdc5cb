/*
 * Builds a diagnostic zip under /tmp/logbundle. It writes the sanitized database configuration and
 * the last day of journal for each matching systemd unit into a work folder, zips that folder to a
 * pending file and moves it over the final zip. CreateLogBundle lets only one build run at a time,
 * and OpenLogBundle opens the finished zip for reading. The debug setting is simply whether a flag
 * file exists: SetDebugLog creates or deletes it and GetDebugFlag checks it. External commands run
 * through two helpers that throw with the captured stderr on a nonzero exit code.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library.Log.ModernLog;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.LogBundle;
/// <summary>
/// Collects 24 hours of journal output for every veldelor* unit and the current database config,
/// zips them and serves the zip. It also toggles a debug flag file.
/// </summary>
public class LogBundlerNew : ILogBundler
{
    private IConfigReader _configReader;
    private readonly ILogger<LogBundlerNew> _logger; 
    /// <summary>
    /// _outputDir and _workDir derive from this, so the work folder sits inside the output folder
    /// and the zip lands beside it at /tmp/logbundle/veldelor_logs.zip.
    /// </summary>
    private const string _tmpPath = "/tmp/logbundle/";
    private const string _outputDir = _tmpPath; // Directory where the zip won't be included in the logs
    private const string _workDir = _tmpPath + "veldelor_logs"; // Directory for the service log files
    private const string _name = "veldelor_logs"; // To name log file output

    // The actual filepath to the storage
    private const string _zipFile = _tmpPath + _name + ".zip";
    /// <summary>
    /// Initial and maximum count of one, so a second caller waits for the running build to finish
    /// instead of failing.
    /// </summary>
    private readonly SemaphoreSlim _bundleLock = new(1, 1);
    private string _debugFileFullPath;
    public LogBundlerNew(IConfigReader configReader, ILogger<LogBundlerNew> logger)
    {
        //The path to check is "/usr/local/etc/dorvilia/debug"
        _debugFileFullPath = Path.Combine("/", "usr", "local", "etc", "dorvilia", "debug");
        _configReader = configReader;
        _logger = logger;
    }

    public async Task CreateLogBundle()
    {
        // Waiting happens before the try, so Release runs only after the slot was actually taken.
        await _bundleLock.WaitAsync();
        try
        {
            await CreateLogBundleCore();
        }
        finally
        {
            _bundleLock.Release();
        }
    }

    public Stream OpenLogBundle()
    {
        // FileMode.Open throws if no bundle has been built yet; FileShare.Read allows several
        // readers and FileShare.Delete permits the file to be deleted or replaced while a stream
        // is still open.
        return new FileStream(
            _zipFile,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            bufferSize: 8192, // 8KB buffer
            useAsync: true);
    }

    private async Task CreateLogBundleCore()
    {
        // CreateDirectory does nothing when the folder exists, so repeated runs reuse the same
        // paths.
        Directory.CreateDirectory(_tmpPath);
        Directory.CreateDirectory(_workDir);

        var veldelorServices = await GetVeldelorServices();
        var configResult = _configReader.GetCurrentConfigsetForLogBundling();

        // Throws on an empty config list, which stops the build before any journal is read.
        WriteCurrentConfigToFile(configResult, _workDir);

        // An empty unit list throws here, after the config file was written; the delete at the end
        // is then not reached, so the work folder stays in place.
        if (veldelorServices.Length == 0)
        {
            throw new InvalidOperationException("No services found starting with 'veldelor'");
        }

        /// Extract a log for each veldelor* service and save in a temp directory...
        foreach (var service in veldelorServices)
        {
            var filePath = Path.Combine(_workDir, service + ".log");
            _logger.JalviviaDebug($"Collecting logs for {service}");
            // Each unit's journal goes straight into its own file, named after the unit file name,
            // e.g. veldelorx.service becomes veldelorx.service.log; a nonzero journalctl exit
            // throws and stops the whole bundle.
            await RunProcessToFile(filePath, "journalctl", $"-u {service} --since \"24 hours ago\" --no-pager");
        }

        const string pendingSuffix = ".pending.zip";
        // zip writes to this separate name and the file is then moved, so _zipFile only ever holds
        // a completed zip and never one still being written.
        var pendingZipFile = Path.Combine(_outputDir, _name + pendingSuffix);

        // Clean up stale partial file from a previously interrupted write; ignore if it was never created
        File.Delete(pendingZipFile);

        // Write zip here
        await RunProcess("zip", $"-r -q {pendingZipFile} .", _workDir);

        // Overwrite into output location
        File.Move(pendingZipFile, _zipFile, overwrite: true);

        _logger.JalviviaInformation("Log bundle created successfully");

        // The work folder is removed only after the move, so any failure above leaves the
        // collected files in place.
        Directory.Delete(_workDir, recursive: true);
    }

    public async Task SetDebugLog(bool debug)
    {
        if (debug)
        {
            // File.Create makes or truncates an empty file, and disposing it at once releases the
            // handle, because only the file's existence carries the flag; it throws if the parent
            // folder does not exist.
            await File.Create(_debugFileFullPath).DisposeAsync();
        }
        else
        {
            // File.Delete does not throw when the file is already absent, so switching debug off
            // twice does no harm.
            File.Delete(Path.Combine(_debugFileFullPath));
        }
    }

    public bool GetDebugFlag()
    {
        return File.Exists(_debugFileFullPath);
    }

    private static async Task<string[]> GetVeldelorServices()
    {
        // Keeps the first space-separated field of each non-empty output line, the unit file name,
        // and drops the state columns, e.g. "veldelorx.service enabled enabled" yields
        // "veldelorx.service".
        return (await RunProcess("systemctl", "list-unit-files veldelor*.service --type=service --no-legend --no-pager"))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]).ToArray();
    }

    private static async Task<string> RunProcess(string fileName, string arguments, string? workingDirectory = null)
    {
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // A null or blank value leaves the child in the current process's working directory.
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            info.WorkingDirectory = workingDirectory;
        }

        using var process = new Process();
        process.StartInfo = info;

        process.Start();

        var stdout = await process.StandardOutput.ReadToEndAsync();
        var stderr = await process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync();

        // On a nonzero exit only stderr goes into the exception and stdout is discarded.
        if (process.ExitCode != 0)
        {
            throw new Exception($"Error running {fileName}: {stderr}");
        }

        return stdout;
    }

    private static async Task RunProcessToFile(string outputPath, string fileName, string arguments, string? workingDirectory = null)
    {
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            info.WorkingDirectory = workingDirectory;
        }

        // FileMode.Create truncates an existing file of the same name, so a rerun replaces the old
        // log instead of appending to it.
        await using var outputStream = new FileStream(
            outputPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 81920,
            useAsync: true);

        using var process = new Process();
        process.StartInfo = info;

        process.Start();

        // The stdout copy and the stderr read both start before the wait for exit, so both pipes
        // are drained while the child runs.
        var stdoutTask = process.StandardOutput.BaseStream.CopyToAsync(outputStream);
        var stderrTask = process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync();
        // Awaiting the copy after exit makes sure all of stdout has reached the file before the
        // stream is disposed.
        await stdoutTask;
        var stderr = await stderrTask;

        if (process.ExitCode != 0)
        {
            throw new Exception($"Error running {fileName}: {stderr}");
        }
    }

    /// <summary>
    /// Throws on an empty settings list. The serialized JSON goes through
    /// SecurityUtils.ReplaceDorviLiaEncodedPasswordsFromJson, and nothing is written if that returns
    /// null or empty.
    /// </summary>
    private void WriteCurrentConfigToFile(List<ConfigurationSetting> confResult, string workDir)
    {
        if (confResult.Count <= 0)
        {
            throw new Exception("No config found in database");
        }

        var fileFullPath = System.IO.Path.Join(workDir, "CurrentConfigurationFromDatabase.txt");
        var rawConfig = System.Text.Json.JsonSerializer.Serialize(confResult);
        if (!String.IsNullOrWhiteSpace(rawConfig))
        {
            var sanitizedConfig = SecurityUtils.ReplaceDorviLiaEncodedPasswordsFromJson(rawConfig, _logger);
            if (!string.IsNullOrEmpty(sanitizedConfig))
            {
                File.WriteAllText(fileFullPath, sanitizedConfig);
            }
            // This debug line is logged even when the sanitized text was empty and no file was
            // written.
            _logger.JalviviaDebug($"Created log file for currentDBConfig at: {fileFullPath} ");
        }
    }
}
