/*
 * Moves finished gateway log bundles from one directory to another and tags each bundle's zip with
 * a suffix. TryMoveGatewayLogsAndSetName checks the source, creates the destination if needed,
 * then scans each direct subfolder of the source. Any subfolder holding a .zip has that zip
 * renamed and is then moved whole into the destination. Subfolders without a zip stay where they
 * are.
 */
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.FC.GatewayLauncher.Helpers;

public class GatewayLogBundleCollector
{
    private readonly ILogger _logger;
    private readonly string _originalLogBundleDirectory;
    private readonly string _newLogBundleDirectory;
    private readonly string _logBundleSuffix;
    
    /// <summary>
    /// Both directories must be non-empty strings or construction throws.
    /// </summary>
    public GatewayLogBundleCollector(string originalLogBundleDirectory, string newLogBundleDirectory, ILogger logger, string logBundleSuffix = "")
    {
        if (String.IsNullOrEmpty(originalLogBundleDirectory))
        {
            throw new Exception("Original path of Gateway Log Bundle was not provided!");
        }
        if (String.IsNullOrEmpty(newLogBundleDirectory))
        {
            throw new Exception("New path for Gateway Log Bundle was not provided!");
        }
        _originalLogBundleDirectory = originalLogBundleDirectory;
        _newLogBundleDirectory = newLogBundleDirectory;
        _logger = logger;
        _logBundleSuffix = logBundleSuffix;
    }
    
    /// <summary>
    /// A missing source directory throws, but failures during the move itself are only logged, so a
    /// partial move can leave some bundles behind.
    /// </summary>
    public bool TryMoveGatewayLogsAndSetName()
    {
        if (!Directory.Exists(_originalLogBundleDirectory))
        {
            throw new Exception("Directory " + _originalLogBundleDirectory + " does not exist. Cannot move log bundle");
        }
        
        if (!Directory.Exists(_newLogBundleDirectory))
        {
            Directory.CreateDirectory(_newLogBundleDirectory);
        }
        try
        {
            MoveGatewayLogsAndSetName();
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "And error occured while trying to move gateway log bundles");
        }

        return true;
    }
    
    private void MoveGatewayLogsAndSetName()
    {
        var folderPaths = Directory.GetDirectories(_originalLogBundleDirectory);
        foreach (var folderPath in folderPaths)
        {
            // Never copy splash screen cache to long term log bundle destination
            if (folderPath == GatewayLauncherPathHelper.SplashScreenCacheFolderPath)
            {
                continue;
            }
            var filePaths = Directory.GetFiles(folderPath);
            foreach (var filePath in filePaths)
            {
                if (filePath.EndsWith(".zip"))
                {
                    RenameLogBundleFile(filePath);
                    // The rename happens before the move, inside the old folder; break then stops
                    // scanning the files of a folder that no longer exists at that path.
                    Directory.Move(folderPath, Path.Combine(_newLogBundleDirectory, Path.GetFileName(folderPath)));
                    break;
                }
            }
        }
    }

    private void RenameLogBundleFile(string file)
    {
        string fileName = Path.GetFileNameWithoutExtension(file);
        string extension = Path.GetExtension(file);

        string directory = Path.GetDirectoryName(file);
        // For example, bundle.zip with the suffix _crash becomes bundle_crash.zip in the same
        // folder.
        string newFileName = Path.Combine(directory, fileName + _logBundleSuffix + extension);
        
        File.Move(file, newFileName);
    }
}
