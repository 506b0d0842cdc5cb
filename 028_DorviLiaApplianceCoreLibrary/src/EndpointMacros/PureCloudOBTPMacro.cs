/*
 * Loads the PureCloudOBTP.js macro from EndpointMacros/Macros next to the executing assembly,
 * fills in per-device settings and reads the macro's version. Every call reads the file again, and
 * only the parsed version is cached.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.EndpointMacros;

public class PureCloudOBTPMacro
{
    private readonly ILogger<PureCloudOBTPMacro> _logger;

    private string? _currentMacroVersion;

    /// <summary>
    /// Captures the single-quoted value in a line such as const VERSION = '1.2.3', giving 1.2.3.
    /// </summary>
    private static readonly Regex VersionRegex = new Regex(@"const\s+VERSION\s*=\s*'([^']+)'", RegexOptions.Compiled);

    /// <summary>
    /// The value is cached on first read. An empty result is cached too, so a macro file added
    /// later is never used for the version.
    /// </summary>
    public string CurrentMacroVersion => _currentMacroVersion ?? (_currentMacroVersion = ParseVersionFromMacro());

    public PureCloudOBTPMacro(ILogger<PureCloudOBTPMacro> logger)
    {
        _logger = logger;
    }

    public string GetMacroForDevice(string serverUrl, string username, string password)
    {
        string rawMacro = GetRawMacro();
        if (string.IsNullOrEmpty(rawMacro))
        {
            return string.Empty;
        }

        // Each replacement needs the exact empty placeholder, such as const serverUrl = "";. If
        // the spacing or quoting differs, the value is not inserted and no error is raised.
        rawMacro = rawMacro.Replace("const serverUrl = \"\";", "const serverUrl = \"" + serverUrl + "\";");
        rawMacro = rawMacro.Replace("const username = \"\";", "const username = \"" + username + "\";");
        rawMacro = rawMacro.Replace("const password = \"\";", "const password = \"" + password + "\";");
        return rawMacro;
    }

    private string ParseVersionFromMacro()
    {
        string rawMacro = GetRawMacro();
        if (string.IsNullOrEmpty(rawMacro))
        {
            return string.Empty;
        }

        Match match = VersionRegex.Match(rawMacro);
        if (!match.Success)
        {
            return string.Empty;
        }

        return match.Groups[1].Value;
    }

    private string GetRawMacro()
    {
        string fileName = "PureCloudOBTP.js";
        string location = Assembly.GetExecutingAssembly().Location;
        // A missing file is logged and yields an empty string. Both callers then return empty.
        string filePath = Path.Combine(Path.GetDirectoryName(location), "EndpointMacros", "Macros", fileName);
        if (!File.Exists(filePath))
        {
            _logger.JalviviaError("Did not find macro file with path " + filePath);
            return string.Empty;
        }

        return File.ReadAllText(filePath);
    }
}
