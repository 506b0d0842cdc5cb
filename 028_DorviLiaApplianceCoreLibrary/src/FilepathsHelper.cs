using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Appliance.Core.Library.OperatingSystems;

namespace DorviLia.Appliance.Core.Library;

/// <summary>
/// Helper provider, adaptive to os-value, for paths of mainly dorvilia.
/// </summary>
public static class FilepathsHelper
{
    private const string ROOT_PATH_LINUX = "/";
    private const string ROOT_PATH_WINDOWS = "c:\\DorviLia";

    private const string CONFIG_ROOT_PATH_LINUX = "/usr/local/etc";
    private const string CONFIG_ROOT_PATH_WINDOWS = "c:\\DorviLia\\config";
    private const string CONFIG_DORVILIA_SUBPATH = "dorvilia";
    private const string APPS_ROOT_PATH_LINUX = "/var/db/apps";
    private const string APPS_ROOT_PATH_WINDOWS = "c:\\DorviLia\\apps";
    private const string APPLIANCETOOLS_ROOT_PATH_LINUX = "/usr/local/share/core_appliancetools";
    private const string APPLIANCETOOLS_ROOT_PATH_WINDOWS = "c:\\DorviLia\\core_appliancetools";

    private const string CERTIFICATES_FOLDER_LINUX = "/usr/local/openssl/certs";
    private const string CERTIFICATES_FOLDER_WINDOWS = "c:\\DorviLia\\openssl\\certs";

    #region os-stuff
    /// <summary>
    /// Nothing is cached: every path getter calls Helper.GetOsType on each use. Any OS type other
    /// than Windows falls back to the Linux paths.
    /// </summary>
    private static DorviLiaOsTypes OsType_getOrSet()
    {
        return Helper.GetOsType();
    }
    #endregion

    #region root folder
    public static string Get_rootfolder()
    {
        return OsType_getOrSet() switch
        {
            DorviLiaOsTypes.Linux => ROOT_PATH_LINUX,
            DorviLiaOsTypes.LinuxCore => ROOT_PATH_LINUX,
            DorviLiaOsTypes.Windows => ROOT_PATH_WINDOWS,
            _ => ROOT_PATH_LINUX,
        };
    }

    /// <summary>
    /// Returns the var/log folder below the root folder if it exists, else the temp folder.
    /// </summary>
    /// <returns></returns>
    public static string GetLogFolder()
    {
        // With the Linux root "/" this gives "/var/log". On Windows it gives "c:\DorviLia\var\log".
        string logfolderRoot = System.IO.Path.Combine(Get_rootfolder(), "var", "log");
        // The folder is never created here. If it is missing, the OS temp folder is returned
        // instead.
        if (!System.IO.Directory.Exists(logfolderRoot))
        {
            logfolderRoot = System.IO.Path.GetTempPath();
        }
        return logfolderRoot;
    }
    #endregion

    #region config-folder
    public static string Get_configfolder_BASE()
    {
        return OsType_getOrSet() switch
        {
            DorviLiaOsTypes.Linux => CONFIG_ROOT_PATH_LINUX,
            DorviLiaOsTypes.LinuxCore => CONFIG_ROOT_PATH_LINUX,
            DorviLiaOsTypes.Windows => CONFIG_ROOT_PATH_WINDOWS,
            _ => CONFIG_ROOT_PATH_LINUX,
        };
    }

    public static string Get_configfolder_DORVILIA()
    {
        // Environment variable `SYNERGY_HOME` overrides the hardcoded config folder.
        string? synergyHomeOverride = Environment.GetEnvironmentVariable("SYNERGY_HOME");
        // A whitespace-only value is ignored. A set value is returned as it is, without the
        // "dorvilia" subfolder appended.
        if (!string.IsNullOrWhiteSpace(synergyHomeOverride))
        {
            return synergyHomeOverride;
        }
        // Without the override, Linux gives "/usr/local/etc/dorvilia" and Windows gives
        // "c:\DorviLia\config\dorvilia".
        return OsType_getOrSet() switch
        {
            DorviLiaOsTypes.Linux => System.IO.Path.Combine(CONFIG_ROOT_PATH_LINUX, CONFIG_DORVILIA_SUBPATH),
            DorviLiaOsTypes.LinuxCore => System.IO.Path.Combine(CONFIG_ROOT_PATH_LINUX, CONFIG_DORVILIA_SUBPATH),
            DorviLiaOsTypes.Windows => System.IO.Path.Combine(CONFIG_ROOT_PATH_WINDOWS, CONFIG_DORVILIA_SUBPATH),
            _ => System.IO.Path.Combine(CONFIG_ROOT_PATH_LINUX, CONFIG_DORVILIA_SUBPATH),
        };
    }

    public static string Get_SharedPersistedDirectoryForSuites()
    {
        // This builds on the resolved config folder, so it also follows the SYNERGY_HOME override.
        string folder = System.IO.Path.Combine(Get_configfolder_DORVILIA(), "shared_persisted_directory");
        return folder;
    }

    #endregion
    #region apps-folder

    public static string Get_appsfolder_BASE()
    {

        return OsType_getOrSet() switch
        {
            DorviLiaOsTypes.Linux => APPS_ROOT_PATH_LINUX,
            DorviLiaOsTypes.LinuxCore => APPS_ROOT_PATH_LINUX,
            DorviLiaOsTypes.Windows => APPS_ROOT_PATH_WINDOWS,
            _ => APPS_ROOT_PATH_LINUX,
        };
    }
    #endregion

    #region tmp-folder & workingdir
    public static string Get_tmpfolder_BASE()
    {
        return System.IO.Path.GetTempPath();
    }

    /// <summary>
    /// These two are fixed Unix-style paths and do not depend on the OS type.
    /// </summary>
    public static string Get_LogBundleWorkingDirectory => System.IO.Path.Combine("/", "tmp");
    public static string Get_LogBundleWebsiteDirectory => System.IO.Path.Combine("/", "usr", "local", "www", "static");
    #endregion

    #region appliancetools-folder
    public static string Get_appliancetoolsfolder_BASE()
    {
        return OsType_getOrSet() switch
        {
            DorviLiaOsTypes.Linux => APPLIANCETOOLS_ROOT_PATH_LINUX,
            DorviLiaOsTypes.LinuxCore => APPLIANCETOOLS_ROOT_PATH_LINUX,
            DorviLiaOsTypes.Windows => APPLIANCETOOLS_ROOT_PATH_WINDOWS,
            _ => APPLIANCETOOLS_ROOT_PATH_LINUX,
        };
    }
    #endregion

    #region certificates-folder

    public static string Get_certificatesfolder()
    {
        return OsType_getOrSet() switch
        {
            DorviLiaOsTypes.Linux => CERTIFICATES_FOLDER_LINUX,
            DorviLiaOsTypes.LinuxCore => CERTIFICATES_FOLDER_LINUX,
            DorviLiaOsTypes.Windows => CERTIFICATES_FOLDER_WINDOWS,
            _ => CERTIFICATES_FOLDER_LINUX,
        };
    }
    #endregion

    /// <summary>
    /// Returns true only when this call created the folder, and false when it already existed.
    /// Missing parent folders are created too.
    /// </summary>
    public static bool CreateFullpath_ifNotExists(string foldername)
    {
        try
        {
            if (!System.IO.Directory.Exists(foldername))
            {
                System.IO.Directory.CreateDirectory(foldername);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            // The folder name is attached to the exception data, and "throw;" rethrows with the
            // original stack trace.
            ex.AddData_withUniqueKey("foldername", foldername);
            throw;
        }
    }

    /// <summary>
    /// Validates that a filepath is a full, rooted path.
    /// A valid filepath must:
    /// - Not be null, empty, or whitespace
    /// - Be an absolute/rooted path (not relative path like "folder/file.txt")
    /// - Be a fully qualified path (complete path, not just a filename)
    /// - Not contain relative path markers ("..")
    /// </summary>
    /// <param name="filePath">The filepath to validate</param>
    /// <returns>True if the filepath is full and rooted, false otherwise</returns>
    public static bool IsFilepathFullAndRooted(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // Both checks are needed for Windows paths. "\data\x" and "C:data" count as rooted but not
        // fully qualified, so they are rejected.
        if (!Path.IsPathRooted(filePath) || !Path.IsPathFullyQualified(filePath))
        {
            return false;
        }

        // Check for relative path markers
        if (filePath.Contains(".."))
        {
            // This matches ".." anywhere in the string, so a name such as "a..b" is rejected as
            // well.
            return false;
        }

        return true;
    }
}
