/*
 * Builds a downloadable log bundle for a job and publishes it to the web server's logbundle
 * folder, and separately turns a debug marker file on or off. CreateLogBundle sets the per-run
 * paths and makes sure the folders exist. It then calls internalCreateLogbundle, which fills the
 * staging folder ZipFileBundleFolder with service logs, the database configuration (only when no
 * services are requested) and a few system files. The staging folder is zipped into
 * zipFileBundleBasePath, the zip is moved into WebserverLogbundlePath, and both temporary folders
 * are emptied. The job outcome is decided by whether the zip exists at its published path.
 */
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO.Compression;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using static DorviLia.Appliance.Core.Library.FixOwnership;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviLia.Core.Library.Models;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace DorviLia.JobSystem;

public class Logbundler
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<Logbundler> _logger;
    
    /// <summary>
    /// Staging folder whose whole contents become the zip; service logs, the config dump and copied
    /// system files are all written here.
    /// </summary>
    public static string ZipFileBundleFolder = Path.Combine(FilepathsHelper.Get_LogBundleWorkingDirectory, "logbundle");

    /// <summary>
    /// Set only by CalulateZipFileSize, and only when the zip is non-empty; otherwise it keeps
    /// whatever value it already had on this instance.
    /// </summary>
    public double LogbundleFileSizeMB { get; set; }

    private static string _webDirectory = FilepathsHelper.Get_LogBundleWebsiteDirectory;
    /// <summary>
    /// Published folder for bundles; every *.zip in it is deleted at the start of each run.
    /// </summary>
    public static string WebserverLogbundlePath = Path.Join(_webDirectory, "logbundle");

    private string zipFileBundleFileName = "";
    /// <summary>
    /// The zip is built here rather than inside ZipFileBundleFolder, so the archive is not part of
    /// the directory being compressed.
    /// </summary>
    private static string zipFileBundleBasePath = Path.Combine(FilepathsHelper.Get_LogBundleWorkingDirectory, "logzip");
        
    public string zipFileBundleFullPath = "";
    public string WebserverBundleZipFileFullPath = ""; 
    /// <summary>
    /// Relative link handed back as the job outcome; moveLogBundleZipToWebserver appends the zip
    /// file name to it.
    /// </summary>
    public string WebserverBrowsableBundlePath = "/../logbundle/";
    /// <summary>
    /// Minute resolution: bundles created within the same UTC minute get the same file name.
    /// </summary>
    string logbundleTimeStampFormat = "yyyy-MM-dd-HH-mm";

    public readonly string file = "file";
    public readonly string directory = "directory";
    IJobManager jobManager;
    BootstrapPersistentData bootstrapglobal;

    /// <summary>
    /// Items copied by copySystemInfoFiles; entries with an empty File are copied as whole
    /// directories, the others as single files.
    /// </summary>
    List<FilesFoldersForBundle> filesFolders = new();

    public Logbundler(IJobManager jobManager, BootstrapPersistentData bootstrapGlobal, ILoggerFactory loggerFactory)
    {
        this.bootstrapglobal = bootstrapGlobal;
        this.jobManager = jobManager;
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<Logbundler>();
    }

    public void CreateLogBundle(Job job)
    {
        // Must run first, because every later step reads zipFileBundleFullPath and
        // WebserverBundleZipFileFullPath, which are computed here from the current UTC time.
        initializeFileAndDirectoryPaths();

        // These two folder steps sit outside the try, so a failure in them propagates to the
        // caller and the job is not marked complete or in error here.
        createZipFileBundleFolder();

        createWebserverLogbundleFolder();

        string jobOutcomeMessage = "";
        try
        {

            jobManager.UpdateProgress(job.JobId, "Creating logbundle");
            // internalCreateLogbundle either returns true or throws, so in practice the outcome
            // message becomes the browsable link whenever this line finishes.
            if (internalCreateLogbundle(job))
            {
                jobOutcomeMessage = WebserverBrowsableBundlePath;
            }

            // Success is judged by the published file actually existing, not by the return value
            // above.
            if (File.Exists(WebserverBundleZipFileFullPath))
            {
                CalulateZipFileSize();
                string jobResultMessage = $"Finished creating logbundle. Size: {LogbundleFileSizeMB} MB ";

                // 1024 MB is 1 GB; larger bundles still complete normally, but with a warning text
                // as the result message.
                if(LogbundleFileSizeMB > 1024)
                {
                    jobResultMessage = $"Finished creating logbundle. But it's larger that 1 GB. This might create issues. Size: {LogbundleFileSizeMB} MB";
                    _logger.JalviviaWarning(jobResultMessage, null, "CreateLogBundle");
                }

                jobManager.Complete(job.JobId, jobOutcomeMessage, jobResultMessage);
            }
            else
            {
                jobManager.CompleteInError(job.JobId, "Failed to create log bundle. Bundle file is missing from expected folder " + WebserverBundleZipFileFullPath);
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Failed to create log bundle. {ex}", null, "CreateLogBundle");
            jobManager.CompleteInError(job.JobId, "Failed to create log bundle. " + ex.Message);
        }
    }

    private void CalulateZipFileSize()
    {
        var zipFileInfo = new FileInfo(WebserverBundleZipFileFullPath);
        // A zero-length file leaves LogbundleFileSizeMB unchanged, so the reported size can be 0
        // or left over from an earlier run.
        if (zipFileInfo != null && zipFileInfo.Length > 0)
        {
            // Bytes divided twice by 1024 and rounded to two places; for example, 1,572,864 bytes
            // gives 1.5 and 5,242,880 bytes gives 5.
            LogbundleFileSizeMB = Math.Round(zipFileInfo.Length / 1024f / 1024f,2);
            _logger.JalviviaInformation($"LogbundleFileSize: {LogbundleFileSizeMB} MB", null, "CalulateZipFileSize");
        }
    }

    /// <summary>
    /// Runs the bundle pipeline in a fixed order: clean old downloads, generate logs, dump config,
    /// copy system files, zip, publish, then clean up. The stopwatches only feed debug timing
    /// messages.
    /// </summary>
    private bool internalCreateLogbundle(Job job)
    {
        var stopWatch = new Stopwatch();
        var stopWatchTotal = new Stopwatch();
        stopWatchTotal.Start();
        stopWatch.Start();
        //clean up existing zip files
        cleanUpExistingZipFiles();

        //Generate servicelogs
        jobManager.UpdateProgress(job.JobId, "Generating servicelogs");
        generateServiceLogs(job);
        // The payload is read after service logs are generated; its services list decides below
        // whether the database config is included.
        LogBundlePayload jobpayload = jobManager.GetPayload<LogBundlePayload>(job);
        
        _logger.JalviviaDebug("Time elapsed: Servicelogs: " + stopWatch.Elapsed.ToString("mm\\:ss\\.ff"));

        stopWatch.Restart();
        //get config set API 
        if (noPayloadGivesYouAllLogs(jobpayload))
        {
            jobManager.UpdateProgress(job.JobId, "Getting config from database");
            // The boolean result is not checked here; an empty config result just means no config
            // file ends up in the bundle.
            getCurrentConfigsetFromDb();
            jobManager.UpdateProgress(job.JobId, "Getting system information logs");
            _logger.JalviviaDebug("Time elapsed: Getting services: " + stopWatch.Elapsed.ToString("mm\\:ss\\.ff"));
            stopWatch.Restart();
        }

        // Queues the two fixed system files before copySystemInfoFiles walks filesFolders.
        addSystemFilesToBeBundled();

        //copy system info files
        copySystemInfoFiles();

        //create zip file if all the path and service API info come back
        jobManager.UpdateProgress(job.JobId, "Creating zip files and publishing to webserver");
        // Zips everything now in ZipFileBundleFolder into zipFileBundleFullPath.
        createZipFile();
        _logger.JalviviaDebug("Time elapsed. Zipping: " + stopWatch.Elapsed.ToString("mm\\:ss\\.ff"));
        stopWatch.Restart();

        // Must come before cleaning zipFileBundleBasePath, since that folder still holds the zip
        // until it is moved.
        moveLogBundleZipToWebserver();

        // Staging contents are deleted only after zipping, so each run starts from an empty
        // staging folder once this succeeds.
        cleanUpTempLogbundleFiles(ZipFileBundleFolder);

        cleanUpTempLogbundleFiles(zipFileBundleBasePath);

        stopWatch.Stop();
        stopWatchTotal.Stop();
        _logger.JalviviaDebug("Time elapsed. Move & Clean bundle: " + stopWatch.Elapsed.ToString("mm\\:ss\\.ff") + " Total: " + stopWatchTotal.Elapsed.ToString("mm\\:ss\\.ff"));

        return true;
    }

    /// <summary>
    /// Returns true when the payload asked to enable or disable debug and the job was completed
    /// here. It returns false, leaving the job untouched, when the payload contains neither
    /// keyword.
    /// </summary>
    public bool createDebugFileIfNeeded(Job job)
    {
        // On Linux this resolves to "/", so the marker is /usr/local/etc/dorvilia/debug. Its
        // existence is what turns debug on.
        string physical = Directory.GetDirectoryRoot(Directory.GetCurrentDirectory());
        string debugFileName = "debug";
        string debugFileFullPath = Path.Combine(physical, "usr", "local", "etc", "dorvilia", debugFileName);

        try
        {
            // Matching is a plain substring test on the raw payload, and enabledebug is checked
            // first.
            if (job.PayLoad.Contains("enabledebug"))
            {
                jobManager.UpdateProgress(job.JobId, "Enabling debug");
                _logger.JalviviaInformation($"Enabling debug mode");
                File.Create(debugFileFullPath).Dispose();
                _logger.JalviviaInformation($"Debug file created: " + debugFileFullPath);

                jobManager.Complete(job.JobId, "Finished", "Debug enabled");

                _logger.JalviviaDebug("Debug statement to show that logger is @ debug level.");

                return true;
            }
            else if (job.PayLoad.Contains("disabledebug"))
            {
                jobManager.UpdateProgress(job.JobId, "Disabling debug");

                _logger.JalviviaInformation($"Disabling debug mode");

                if (File.Exists(debugFileFullPath))
                {
                    File.Delete(debugFileFullPath);
                    _logger.JalviviaInformation($"Debug file deleted: " + debugFileFullPath);
                    jobManager.Complete(job.JobId, "Finished", "Debug disabled");
                }
                else
                {
                    jobManager.Complete(job.JobId, "Finished", "Debug already disabled");
                }

                return true;
            }
        }
        catch (Exception ex)
        {
            // The failing branch is chosen again from the payload, so the job is completed in
            // error with a matching message before the exception is rethrown with the path
            // attached.
            if (job.PayLoad.Contains("enabledebug"))
            {
                _logger.JalviviaError($"Could not create debug file : {ex}, path: {debugFileFullPath}");
                jobManager.CompleteInError(job.JobId, $"Could not create debug file : {ex}");
            }
            else if (job.PayLoad.Contains("disabledebug"))
            {
                _logger.JalviviaError($"Could not delete debug file : {ex}, path: {debugFileFullPath}");
                jobManager.CompleteInError(job.JobId, $"Could not delete debug file : {ex}");
            }
                
            ex.AddData_withUniqueKey("debugFileFullPath",debugFileFullPath);
            throw;
        }


        // Reached only when neither keyword is present; the caller is expected to handle the job
        // another way.
        return false;
    }

    private bool getCurrentConfigsetFromDb()
    {
        try
        {
            var configDbAccess = new ConfigReader(bootstrapglobal, _loggerFactory.CreateLogger<ConfigReader>());
            var confResult = configDbAccess.GetCurrentConfigsetForLogBundling();
            if (confResult != null && confResult.Count > 0)
            {
                // Only a non-empty list reaches the writer; null or an empty list returns false
                // without writing anything.
                return writeCurrentConfigToFile(confResult);
            }
            else
            {
                _logger.JalviviaDebug($"Logbundler getCurrentConfigsetFromDb. Failed to get currentDBConfig or restult empty.");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("getCurrentConfigsetFromDb Failed to get config data from db. Exception message:  " + ex.Message + " ");
            throw;
        }
    }

    private bool writeCurrentConfigToFile(List<ConfigurationSetting> confResult)
    {
        try
        {
            if (confResult.Count > 0)
            {
                // Written into the staging folder so the configuration travels inside the zip.
                string fullPath = Path.Join(ZipFileBundleFolder, "CurrentConfigurationFromDatabase.txt");
                var json = JsonConvert.SerializeObject(confResult);
                if (!String.IsNullOrWhiteSpace(json))
                {
                    // The JSON passes through
                    // SecurityUtils.ReplaceDorviLiaEncodedPasswordsFromJson before being written.
                    // If that returns null or empty, no file is written, yet the method still
                    // returns true.
                    var json_clean = SecurityUtils.ReplaceDorviLiaEncodedPasswordsFromJson(json, _logger);
                    if (!String.IsNullOrEmpty(json_clean))
                    {
                        File.WriteAllText(fullPath, json_clean);
                    }
                    _logger.JalviviaDebug($"{nameof(Logbundler)} WriteCurrentConfigToFile. " +
                    $"Created log file for currentDBConfig at: {fullPath} ");
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("writeCurrentConfigToFile Failed to write file. Exception message:  " + ex.Message + " ");
            throw;
        }

        return false;
    }

    private static bool noPayloadGivesYouAllLogs(LogBundlePayload jobpayload)
    {
        // An empty services list means the bundle also gets the database configuration.
        if (jobpayload.services.Count == 0)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// Cleans up downloadable zip-files...
    /// </summary>
    private void cleanUpExistingZipFiles()
    {
        try
        {
            // Only top-level *.zip files in the published folder are removed, so earlier bundles
            // disappear before the new one is moved in.
            if (Directory.Exists(WebserverLogbundlePath))
            {
                var zipfiles = Directory.EnumerateFiles(WebserverLogbundlePath, "*.zip");
                if(zipfiles != null)
                {
                    foreach (string file in zipfiles)
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            _logger.JalviviaDebug("cleanUpExistingZipFiles Deleted zip file: " + file);
                        }
                    }
                }
            }
            else {
                _logger.JalviviaDebug("cleanUpExistingZipFiles WebserverLogbundlePath " + WebserverLogbundlePath + " Does not exist. So no cleanup needed.");
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("cleanUpExistingZipFiles Delete zip files failed ex: " + ex.Message + " ");
            throw;
        }
    }

    /// <summary>
    /// Cleans bundle folder and directory...
    /// </summary>
    private void cleanUpTempLogbundleFiles(string folderToClean)
    {
        try
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            // Removes every file in the tree first. A failure here escapes to the outer catch and
            // is rethrown.
            deleteFilesInFolder(folderToClean);
            
            try
            {
                var files = Directory.EnumerateFiles(folderToClean, "*", SearchOption.AllDirectories);
                // The folder itself is removed only when no files remain; recursive delete also
                // clears any empty subfolders left behind.
                if(files != null && files.Count() == 0)
                {
                    Directory.Delete(folderToClean, recursive: true);
                }
                if (!Directory.Exists(folderToClean))
                {
                    _logger.JalviviaDebug("cleanUpTempLogbundleFiles() Deleted Directory file: " + folderToClean);
                }
                else
                {
                    _logger.JalviviaError("cleanUpTempLogbundleFiles() Unable to delete. Not emtpy?: " + folderToClean);
                }
            }
            catch (Exception ex)
            {
                // Failures removing the directory are only logged, so leftover folders do not fail
                // the bundle job.
                _logger.JalviviaError(ex,"cleanUpTempLogbundleFiles() Unable to delete. Not emtpy?: " + folderToClean + ".");
            }
            stopWatch.Stop();
            _logger.JalviviaDebug($"cleanUpTempLogbundleFiles() Time elapsed: {stopWatch.Elapsed:hh\\:mm\\:ss}  {stopWatch.Elapsed}");
        }
        catch (Exception)
        {
            _logger.JalviviaError("cleanUpTempLogbundleFiles() Delete directory: " + folderToClean + " failed");
            throw;
        }
    }

    private static void deleteFilesInFolder(string folderToClean)
    {
        // Recurses through all subdirectories but deletes files only; directories are left for the
        // caller.
        var files = Directory.EnumerateFiles(folderToClean, "*", SearchOption.AllDirectories);
        if (files != null)
        {
            foreach (string file in files)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }

    }

    private void moveLogBundleZipToWebserver()
    {
        try
        {
            // Chmod.Set is given mode 0755 for both the staging folder and the zip before the
            // move.
            Chmod.Set(_loggerFactory, ZipFileBundleFolder, "0755");
            Chmod.Set(_loggerFactory, zipFileBundleFullPath, "0755");
            // overwrite: true replaces a published zip with the same name, for example one from
            // the same minute.
            File.Move(zipFileBundleFullPath, WebserverBundleZipFileFullPath, overwrite: true);

            if (!File.Exists(WebserverBundleZipFileFullPath))
            {
                // The move is verified, and any failure is rethrown as a new Exception that
                // carries only the original message.
                throw new Exception("Zip file move failed FROM: " + (zipFileBundleFullPath ?? "NULL") + " TO: " + (WebserverBundleZipFileFullPath ?? "NULL"));
            }

            // Reset before appending so repeated runs on one instance do not stack file names.
            // Path.Join("/../logbundle/", "x.zip") gives "/../logbundle/x.zip".
            WebserverBrowsableBundlePath = "/../logbundle/";
            WebserverBrowsableBundlePath = Path.Join(WebserverBrowsableBundlePath, zipFileBundleFileName);

            _logger.JalviviaDebug("moveLogBundleZipToWebserver zipFiles move Success. " + WebserverBrowsableBundlePath);
        }
        catch (Exception ex)
        {
            throw new Exception("Failed moving files: Message: " + ex.Message);
        }
    }

    private void generateServiceLogs(Job job)
    {
        // Service log files are written directly into the staging folder.
        var logbundleservices = new LogbundleServices(ZipFileBundleFolder, _loggerFactory);
        logbundleservices.CreateServiceLogFiles(job, jobManager);
    }

    
    private void createZipFileBundleFolder()
    {
        if (!Directory.Exists(ZipFileBundleFolder))
        {
            try
            {
                Directory.CreateDirectory(ZipFileBundleFolder);
                // Double-checks creation and turns a silent failure into
                // DirectoryNotFoundException, so the run stops before any logs are written.
                if (!Directory.Exists(ZipFileBundleFolder))
                {
                    throw new DirectoryNotFoundException("Unable to create Directory " + ZipFileBundleFolder);
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError("GenerateServiceLogs Failed to create directory. Exception " + ex.Message + " ");
                throw;
            }
        }
    }
    
    private void createWebserverLogbundleFolder()
    {

        if (!Directory.Exists(WebserverLogbundlePath))
        {
            try
            {
                Directory.CreateDirectory(WebserverLogbundlePath);
                if (!Directory.Exists(WebserverLogbundlePath))
                {
                    throw new DirectoryNotFoundException("Unbale to create Directory " + WebserverLogbundlePath);
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"{nameof(generateServiceLogs)} Failed to create directory for WebserverLogbundlePath: {WebserverLogbundlePath}. Ex: {ex.Message}");
                throw;
            }
        }
    }

    private void createZipFile()
    {
        try
        {
            // CreateFromDirectory throws if zipFileBundleFullPath already exists; a missing output
            // file is only logged, and the later move then fails.
            ZipFile.CreateFromDirectory(ZipFileBundleFolder, zipFileBundleFullPath);

            if (!File.Exists(zipFileBundleFullPath))
            {

                _logger.JalviviaError($"{nameof(createZipFile)} Failed to Zip: zipFileBundleFolder: {ZipFileBundleFolder} " + $"zipFileBundleFullPath: {zipFileBundleFullPath}");
            }
            else
            {
                _logger.JalviviaDebug($"{nameof(createZipFile)} Files ziped {ZipFileBundleFolder} " + $"zipFileBundleFullPath: {zipFileBundleFullPath}");
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Zip log bundle failed. Message: " + ex.Message);
        }
    }

    private bool copySystemInfoFiles()
    {
        _logger.JalviviaDebug("copySystemInfoFiles Started");
        try
        {
            foreach (var item in filesFolders)
            {

                // An empty File marks a directory entry; it is copied recursively with "journal"
                // as the excluded parent name.
                if (String.IsNullOrEmpty(item.File))
                {
                    directoryCopy(item.Directory, Path.Join(item.DestinationRootPath, item.FullPath), true, "journal");
                    _logger.JalviviaDebug("copySystemInfoFiles Started");
                }
                else
                {
                    // Existing destination files are overwritten.
                    File.Copy(item.FullPath, Path.Join(item.DestinationRootPath, item.File), true);
                }

            }
        }
        catch (Exception ex)
        {
            // Any copy failure stops the whole bundle; only the message is kept in the new
            // exception.
            throw new Exception("Copy log bundle failed. Exception: " + ex.Message);
        }

        return true;
    }

    private void addSystemFilesToBeBundled()
    {
        // Both entries name single files, so copySystemInfoFiles copies each with File.Copy rather
        // than as a directory.
        filesFolders.Add(new FilesFoldersForBundle
        {
            Directory = "/",
            File = "skypatchversion",
        });

        filesFolders.Add(new FilesFoldersForBundle
        {
            Directory = "/etc",
            File = "os-release",
        });
    }

    private void initializeFileAndDirectoryPaths()
    {
        try
        {
            // The name is dorviliaappliance_logbundle_ plus the UTC time in
            // logbundleTimeStampFormat plus .zip, and it is shared by the staging zip and the
            // published zip.
            zipFileBundleFileName = "dorviliaappliance_logbundle_" + DateTime.UtcNow.ToString(logbundleTimeStampFormat) + ".zip";        

            if (!Directory.Exists(zipFileBundleBasePath))
            {
                Directory.CreateDirectory(zipFileBundleBasePath);
            }
            zipFileBundleFullPath = Path.Combine(zipFileBundleBasePath, zipFileBundleFileName);
            
            WebserverBundleZipFileFullPath = Path.Join(WebserverLogbundlePath, zipFileBundleFileName);

            _logger.JalviviaDebug("initializeFileAndDirectoryPaths() zipFileBundleFullPath: " + zipFileBundleFullPath + " ");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the path fields keep their previous or initial
            // values and the failure surfaces later in the pipeline.
            _logger.JalviviaError(ex, "initializeFileAndDirectoryPaths error");
        }
    }

    
    /// <summary>
    /// Recursively copies sourceDirName into destDirName while skipping reparse points (symbolic
    /// links). It also skips files rejected by ShouldWeCopy and subfolders whose destination path
    /// contains the excluded log path. It throws DirectoryNotFoundException if the source is
    /// missing.
    /// </summary>
    private void directoryCopy(string sourceDirName, string destDirName, bool copySubDirs, string excludeDirectory = "")
    {
        //This directory is a symlink to disk/storage/messages/ needs better solution then this hack.
        var excludeLogBecauseOfSymlink = "/var/db/log/log";
        _logger.JalviviaDebug($"{nameof(directoryCopy)}(). Started. sourceDirName: {sourceDirName} " +
                    $"destDirName: {destDirName} ");
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
        }

        // Subdirectories are listed before files are copied; they are only used when copySubDirs
        // is true.
        DirectoryInfo[] dirs = dir.GetDirectories();
        foreach (FileInfo file in dir.GetFiles())
        {
            // Reparse-point files are skipped with a debug log instead of being followed.
            if (!file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                bool result = ShouldWeCopy(excludeDirectory, excludeLogBecauseOfSymlink, file);
                if (result)
                {
                    // The destination is created lazily, so a source folder whose files are all
                    // skipped produces no destination folder.
                    if (!Directory.Exists(destDirName))
                    {
                        Directory.CreateDirectory(destDirName);
                    }
                    string tempPath = Path.Combine(destDirName, file.Name);
                    file.CopyTo(tempPath, true);
                }
                else
                {
                    _logger.JalviviaDebug("directoryCopy(). Excluding file: " + (file.Directory.FullName ?? "NULL") + ". ");
                }
            }
            else
            {
                _logger.JalviviaDebug($"File attrib: {file.Attributes}");
            }
        }


        if (copySubDirs)
        {
            
            foreach (DirectoryInfo subdir in dirs)
            {
                string tempPath = Path.Combine(destDirName, subdir.Name);
                // The check runs against the destination path, and reparse-point subfolders are
                // skipped rather than followed.
                if (!tempPath.Contains(excludeLogBecauseOfSymlink))
                {
                    if (!subdir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        directoryCopy(subdir.FullName, tempPath, copySubDirs, excludeDirectory);
                    }
                    else
                    {
                        _logger.JalviviaDebug($"Excluded: " + tempPath + " ");
                    }
                }
            }
        }
    }


    private static bool ShouldWeCopy(string excludeDirectory, string excludeLogBecauseOfSymlink, FileInfo file)
    {

        // Excludes by grandparent name. With "journal", a file in /var/log/journal/abc is skipped
        // because its folder's parent is journal, while a file directly in /var/log/journal is
        // copied because its folder's parent is log.
        return file.Directory.Parent.Name != excludeDirectory &&
                                        !file.Directory.Name.Contains(excludeLogBecauseOfSymlink);
    }
}
