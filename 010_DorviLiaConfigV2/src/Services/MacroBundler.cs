/*
 * Generates one JavaScript macro per video system and writes it to a temp folder created for this
 * call. Each macro is passed through the injected JavaScript processor into a macros subfolder.
 * That subfolder is then zipped, and the zip bytes are returned under a fixed file name. The temp
 * folder is removed in every outcome, and a failure to remove it is logged rather than thrown.
 */
using System.IO.Compression;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.EndpointMacros;

namespace DorviLia.ConfigV2.Services;

/// <summary>
/// Handles creating macro bundle zip files for download to end users who cannot push
/// using their device management platform (e.g. CUCM TFTP).
/// </summary>
public class MacroBundler : IMacroBundler
{
    private const string _baseBundleName = "ClickToJoin_MacroBundle";
    private readonly IJavaScriptObfuscator _javascriptObfuscator;
    private readonly PureCloudOBTPMacro _macroGenerator;
    private readonly ILogger<MacroBundler> _logger;

    public MacroBundler(
        PureCloudOBTPMacro macroGenerator,
        IJavaScriptObfuscator javascriptObfuscator,
        ILogger<MacroBundler> logger)
    {
        _javascriptObfuscator = javascriptObfuscator;
        _macroGenerator = macroGenerator;
        _logger = logger;
    }

    public async Task<MacroBundleResult?> CreateMacroBundle(
        IEnumerable<VideoSystemVM> videoSystems,
        string serverUrl)
    {
        // A fresh GUID-named folder under the system temp path keeps concurrent calls from sharing
        // files.
        string tempRootPath = Path.Combine(
            Path.GetTempPath(),
            "clicktojoin_macro_bundle",
            Guid.NewGuid().ToString("N"));
        string macrosDirectoryPath = Path.Combine(tempRootPath, "macros");
        string zipFilePath = Path.Combine(tempRootPath, $"{_baseBundleName}.zip");

        Directory.CreateDirectory(macrosDirectoryPath);

        int macrosWritten = 0;
        try
        {
            foreach (var videoSystem in videoSystems)
            {
                string macroContent = _macroGenerator.GetMacroForDevice(
                    serverUrl,
                    videoSystem.RoomAddress,
                    videoSystem.MacroMeetingsAPIPassword);

                // Devices whose generated macro is empty or whitespace are skipped and not
                // counted.
                if (string.IsNullOrWhiteSpace(macroContent))
                {
                    continue;
                }

                string fileName = $"ClickToJoin_{SanitizeFileName(videoSystem.RoomAddress)}.js";
                // The raw copy gets a GUID prefix and stays outside the macros folder, so only the
                // processed files end up in the zip.
                string rawMacroFilePath = Path.Combine(tempRootPath, $"{Guid.NewGuid():N}_{fileName}.raw.js");
                string obfuscatedMacroFilePath = Path.Combine(macrosDirectoryPath, fileName);

                await File.WriteAllTextAsync(rawMacroFilePath, macroContent);
                await _javascriptObfuscator.ObfuscateFileAsync(rawMacroFilePath, obfuscatedMacroFilePath);
                macrosWritten++;
            }

            // If no device produced a macro, the method returns null without creating a zip. The
            // finally block still deletes the folder.
            if (macrosWritten == 0)
            {
                return null;
            }

            // The zip is written beside the macros folder, not inside it, so the archive does not
            // include itself. It is read fully into memory before the finally block deletes the
            // folder.
            await ZipFile.CreateFromDirectoryAsync(macrosDirectoryPath, zipFilePath);
            byte[] zipBytes = await File.ReadAllBytesAsync(zipFilePath);
            return new MacroBundleResult($"{_baseBundleName}.zip", zipBytes);
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempRootPath))
                {
                    Directory.Delete(tempRootPath, recursive: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clean up macro bundle temp directory at {Path}", tempRootPath);
            }
        }
    }

    /// <summary>
    /// Every character that Path.GetInvalidFileNameChars lists for the current OS becomes an
    /// underscore. For example, "room/1" becomes "room_1".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        return new string(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)
            .ToArray());
    }
}
