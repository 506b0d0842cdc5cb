using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;

public static class SkyFileLib
{
    public static string TempPath => Path.GetTempPath();

    /// <summary>
    /// Write file to the procided destination, no null check
    /// </summary>
    /// <param name="fullpath"></param>
    /// <param name="multilinefilecontent"></param>
    private static void WriteFile(string fullpath,
        List<string> multilinefilecontent)
    {
        // Creates any missing parent folders and does nothing when they already exist, so a
        // destination in a new folder can still be written.
        Directory.CreateDirectory(Path.GetDirectoryName(fullpath));
        using StreamWriter outputFile = File.CreateText(fullpath);
        foreach (string line in multilinefilecontent)
            outputFile.WriteLine(line);
    }

    /// <summary>
    /// Standalone method to write file if it is changed
    /// </summary>
    /// <param name="destinationfile"></param>
    /// <param name="content"></param>
    /// <param name="logger"></param>
    /// <returns></returns>
    public static bool AddOrUpdateFile(string destinationfile, List<string> content, ILogger logger)
    {
        try
        {
            // The file is written only when its content differs, so an unchanged file keeps its
            // timestamp and the return value reports whether anything was written.
            bool _changed = IsFileChanged(destinationfile, content, logger);
            if (_changed)
            {
                logger.JalviviaDebug($"{destinationfile} has changed, write new configuration file");
                WriteFile(destinationfile, content);
            }

            return _changed;
        }
        catch (Exception e)
        {
            logger.JalviviaError(e, $"{destinationfile} failed to validate and/or write {e.Message}");
            // The error is logged and then rethrown with the path, so a failed write is never
            // reported as unchanged.
            throw new Exception($"{destinationfile} failed to validate and/or write", e);
        }
    }

    /// <summary>
    /// Writes the file into a temp file first and compares it as strings and return result
    /// </summary>
    /// <param name="destinationfile"></param>
    /// <param name="multilinefilecontent"></param>
    /// <param name="logger"></param>
    /// <param name="cleanup">Removes the tempfile when finished</param>
    /// <returns></returns>
    private static bool IsFileChanged(string destinationfile, List<string> multilinefilecontent, ILogger logger,
        bool cleanup = false)
    {
        //Generate tempfile:
        try
        {
            string TmpFile = Path.Combine(TempPath, Path.GetFileName(destinationfile));
            string DestinationFile = string.Empty;
            string TmpFiledata = string.Empty;
            if (File.Exists(destinationfile))
            {
                DestinationFile = File.ReadAllText(destinationfile);
            }
            else
            {
                return true; //The file does not exist so if must be changed.
            }

            CleanFile(TmpFile);
            // The new content goes through the same WriteFile as the destination, so line endings
            // match and only real content differences count.
            WriteFile(TmpFile, multilinefilecontent);
            TmpFiledata = File.ReadAllText(TmpFile);

            // cleanup defaults to false, so AddOrUpdateFile leaves the temp copy in the temp
            // folder.
            if (cleanup) CleanFile(TmpFile);
            return DestinationFile != TmpFiledata ? true : false;
        }
        catch (Exception e)
        {
            // Any read or temp-file error counts as changed, so the caller rewrites the
            // destination.
            logger.JalviviaWarning($"{destinationfile} failed to validate, assuming changed ({e.Message})");
            return true;
        }
    }

    /// <summary>
    /// Tries to delete the file, returns true on success false if it didnt exist
    /// </summary>
    /// <param name="fullfilepath"></param>
    /// <returns></returns>
    public static bool CleanFile(string fullfilepath)
    {
        // Returns false when the file is absent. Errors from File.Delete propagate to the caller.
        if (File.Exists(fullfilepath))
        {
            File.Delete(fullfilepath);
            return true;
        }

        return false;
    }
}
