using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;

/// <summary>
/// Like SkyFileLib, but the caller names the temp file that the new content is staged in.
/// </summary>
public static class SharedFileGenerator
{
    /// <summary>
    /// Writes the lines to tmpfile and compares that text with destinationfile. A missing
    /// destination, or any error, counts as changed. cleanup removes tmpfile afterwards.
    /// </summary>
    public static bool IsFileChanged(string destinationfile, string tmpfile, List<string> multilinefilecontent, ILogger logger, bool cleanup = false)
    {
        try
        {
            if (!File.Exists(destinationfile))
            {
                return true;
            }

            SkyFileLib.CleanFile(tmpfile);
            WriteFile(tmpfile, multilinefilecontent);
            bool changed = File.ReadAllText(destinationfile) != File.ReadAllText(tmpfile);
            if (cleanup) SkyFileLib.CleanFile(tmpfile);
            return changed;
        }
        catch (Exception e)
        {
            logger.JalviviaWarning($"{destinationfile} failed to validate, assuming changed ({e.Message})");
            return true;
        }
    }

    /// <summary>
    /// Writes destinationfile only when its content differs, and returns whether it did.
    /// </summary>
    public static bool WriteTextFileIfChanged(string destinationfile, string tmpfile, List<string> multilinefilecontent, ILogger logger, bool cleanup = false)
    {
        try
        {
            bool changed = IsFileChanged(destinationfile, tmpfile, multilinefilecontent, logger, cleanup);
            if (changed)
            {
                logger.JalviviaDebug($"{destinationfile} has changed, write new configuration file");
                WriteFile(destinationfile, multilinefilecontent);
            }

            return changed;
        }
        catch (Exception e)
        {
            logger.JalviviaError(e, $"{destinationfile} failed to validate and/or write {e.Message}");
            throw new Exception($"{destinationfile} failed to validate and/or write", e);
        }
    }

    private static void WriteFile(string fullpath, List<string> multilinefilecontent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fullpath));
        using StreamWriter outputFile = File.CreateText(fullpath);
        foreach (string line in multilinefilecontent)
            outputFile.WriteLine(line);
    }
}
