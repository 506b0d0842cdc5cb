using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using System.Diagnostics;
using System.Text;

namespace DorviLia.Appliance.Core.Library.EndpointMacros;

public class JavaScriptObfuscator : IJavaScriptObfuscator
{
    /// <summary>
    /// Written to a fresh temporary file on each run and passed to the tool with --config.
    /// </summary>
    private const string ObfuscatorConfig = """
        {
          "compact": true,
          "simplify": true,
          "stringArray": true,
          "stringArrayThreshold": 0.75,
          "stringArrayEncoding": ["base64"],
          "renameGlobals": true,
          "selfDefending": false,
          "debugProtection": false,
          "controlFlowFlattening": false
        }
        """;

    private readonly ILogger<JavaScriptObfuscator> _logger;
    private readonly bool _isEnabled;
    private readonly string _workingDirectory;

    public bool IsEnabled => _isEnabled;

    public JavaScriptObfuscator(ILogger<JavaScriptObfuscator> logger)
    {
        _logger = logger;
        // The feature is on unless the variable reads as true. The default of false means an unset
        // variable leaves it on.
        _isEnabled = !EnvironmentVariable.GetBool("DISABLE_OBFUSCATE_MACRO", false);
        _workingDirectory = ResolveWorkingDirectory(AppContext.BaseDirectory);
    }

    public async Task<string> ObfuscateContentAsync(string inputContent, string outputPath)
    {
        if (string.IsNullOrEmpty(inputContent))
        {
            throw new ArgumentException("Input content must not be empty.", "inputContent");
        }

        // A GUID-named file stops concurrent calls from sharing an input path. The finally block
        // deletes it even when the run fails.
        string tempInputPath = Path.Combine(Path.GetTempPath(), $"js-obfuscation-input-{Guid.NewGuid():N}.js");
        await File.WriteAllTextAsync(tempInputPath, inputContent, Encoding.UTF8);

        try
        {
            await ObfuscateFileAsync(tempInputPath, outputPath);
            // The output file stays on disk, and only the temporary input is removed.
            return await File.ReadAllTextAsync(outputPath, Encoding.UTF8);
        }
        finally
        {
            TryDeleteFile(tempInputPath);
        }
    }

    public async Task ObfuscateFileAsync(string inputPath, string outputPath)
    {
        if (string.IsNullOrEmpty(inputPath))
        {
            throw new ArgumentException("Input path must not be empty.", "inputPath");
        }

        // Refuses any path that contains ".." anywhere, including names such as "a..b.js".
        if (inputPath.Contains(".."))
        {
            throw new ArgumentException("Invalid input file path");
        }

        if (string.IsNullOrEmpty(outputPath))
        {
            throw new ArgumentException("Output path must not be empty.", "outputPath");
        }

        if (outputPath.Contains(".."))
        {
            throw new ArgumentException("Invalid output file path");
        }

        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("JavaScript input file not found for obfuscation.", inputPath);
        }

        // Makes sure the output directory exists before either the copy or the tool writes to it.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath());

        if (!_isEnabled)
        {
            _logger.LogInformation("JavaScript obfuscation disabled by environment variable {EnvVar}. Copying raw file to output.", "DISABLE_OBFUSCATE_MACRO");
            File.Copy(inputPath, outputPath, overwrite: true);
            return;
        }

        string configPath = Path.Combine(Path.GetTempPath(), $"javascript-obfuscator-config-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(configPath, ObfuscatorConfig, Encoding.UTF8);

        try
        {
            // Missing package.json only produces a warning. The tool still runs, and any failure
            // surfaces through its exit code.
            if (!File.Exists(Path.Combine(_workingDirectory, "package.json")))
            {
                _logger.LogWarning("JavaScript obfuscation is enabled, but package.json was not found in working directory {WorkingDirectory}.", _workingDirectory);
            }

            // Arguments go through ArgumentList with no shell, so a path containing spaces reaches
            // yarn as a single argument.
            var startInfo = new ProcessStartInfo("yarn")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = _workingDirectory
            };
            startInfo.ArgumentList.Add("javascript-obfuscator");
            startInfo.ArgumentList.Add(inputPath);
            startInfo.ArgumentList.Add("--output");
            startInfo.ArgumentList.Add(outputPath);
            startInfo.ArgumentList.Add("--config");
            startInfo.ArgumentList.Add(configPath);

            using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start obfuscator command 'yarn'.");
            // Both streams are captured so the error log and the exception message can include
            // them.
            string stdout = await process.StandardOutput.ReadToEndAsync();
            string stderr = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            // A non-zero exit logs both streams and throws with stderr in the message.
            if (process.ExitCode != 0)
            {
                _logger.LogError("JavaScript obfuscator failed with exit code {ExitCode}. Stdout: {Stdout} Stderr: {Stderr}", process.ExitCode, stdout, stderr);
                throw new InvalidOperationException($"JavaScript obfuscation failed with exit code {process.ExitCode}. {stderr}");
            }

            // Exit code 0 alone is not accepted. A missing or blank output file also throws, and
            // the content is only checked, not returned.
            if (!File.Exists(outputPath))
            {
                throw new InvalidOperationException("JavaScript obfuscator completed without producing an output file.");
            }

            string outputContent = await File.ReadAllTextAsync(outputPath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(outputContent))
            {
                throw new InvalidOperationException("JavaScript obfuscator produced an empty output file.");
            }
        }
        finally
        {
            // The config file is removed however the run ends.
            TryDeleteFile(configPath);
        }
    }

    /// <summary>
    /// Swallows deletion errors so that cleanup inside finally blocks cannot replace the exception
    /// being thrown.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static string ResolveWorkingDirectory(string baseDirectory)
    {
        var directory = new DirectoryInfo(baseDirectory);
        string? firstPackageDirectory = null;

        while (directory != null)
        {
            string packageJsonPath = Path.Combine(directory.FullName, "package.json");
            if (File.Exists(packageJsonPath))
            {
                firstPackageDirectory ??= directory.FullName;
                string nodeModulesPath = Path.Combine(directory.FullName, "node_modules");
                if (Directory.Exists(nodeModulesPath) && Directory.EnumerateFileSystemEntries(nodeModulesPath, "javascript-obfuscator*", SearchOption.TopDirectoryOnly).Any())
                {
                    return directory.FullName;
                }
            }

            directory = directory.Parent;
        }

        return firstPackageDirectory ?? baseDirectory;
    }
}
