/*
 * Produces heplify.conf, made of two lines, HEP_HOST and HEP_PORT, filled from the host and port
 * given to the constructor. GetConfig ignores the configuration set, so the output depends only on
 * those constructor values. Create makes sure the base config folder exists and then writes
 * through SharedFileGenerator.WriteTextFileIfChanged, using a copy in the tmp base folder.
 * IsChanged compares against the same generated text. A handsoff_heplifyconf marker file turns on
 * the base IsTurnedOff flag.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

public class HeplifyConf : IConfigurationManager
{
    #region filenames
    public static string ConfigFilename_withoutPath = "heplify.conf";

    public static string ConfigFilename_fullPath
    {
        // Rebuilt on every access, but Folder is cached after its first read.
        get { return Path.Combine([Folder, ConfigFilename_withoutPath]); }
    }
    #endregion
    private static string? _Folder;
    public static string Folder
    {
        get
        {
            // Resolved on first access and then kept in the static field for the rest of the
            // process. Path.Combine with a single argument returns that argument unchanged.
            if (_Folder == null)
            {
                _Folder = Path.Combine(FilepathsHelper.Get_configfolder_BASE());
            }
            return _Folder;
        }
    }
    public readonly string FullPathFilename;
    private readonly string TmpFullPathFilename;
    /// <summary>
    /// Holds the [HOST] and [PORT] placeholders. The space before the newline survives into the
    /// output.
    /// </summary>
    private readonly string DefaultConfig = "HEP_HOST=[HOST] \nHEP_PORT=[PORT]";
    private readonly string HomerHost;
    private readonly int HomerPort;
    private readonly ILogger<HeplifyConf> _logger;

    /// <summary>
    /// homerport defaults to 9060. FullPathFilename and TmpFullPathFilename are fixed at
    /// construction, so a later change to the static names does not affect this instance.
    /// </summary>
    public HeplifyConf(ILogger<HeplifyConf> logger, DorviLiaOsTypes currentos, string homerhost, int homerport = 9060)
    : base("HeplifyConf", currentos, ConfigchangeConsequenceEnum.RestartTheServiceAndDonmordgud)
    {
        _logger = logger;
        HomerHost = homerhost;
        HomerPort = homerport;
        FullPathFilename = ConfigFilename_fullPath;
        TmpFullPathFilename = Path.Combine([FilepathsHelper.Get_tmpfolder_BASE(), ConfigFilename_withoutPath]);
    }


    public override string GetConfig(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        // Example: homerhost "h1" with the default port gives "HEP_HOST=h1 \nHEP_PORT=9060".
        return DefaultConfig
            .Replace("[HOST]", HomerHost)
            .Replace("[PORT]", HomerPort.ToString());
    }

    public override bool Create(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        // Creates the folder first, so the write does not fail on a fresh install.
        FilepathsHelper.CreateFullpath_ifNotExists(Folder);
        return CreateFile(currentDeployedConfigInDatabase);
    }

    private bool CreateFile(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        try
        {
            return SharedFileGenerator.WriteTextFileIfChanged(FullPathFilename, TmpFullPathFilename, [GetConfig(currentDeployedConfigInDatabase)], _logger, false);
        }
        catch (Exception ex)
        {
            // Attaches both paths to the exception's Data and rethrows with throw, which keeps the
            // original stack trace.
            ex.AddData_withUniqueKey("FullPathFilename", FullPathFilename);
            ex.AddData_withUniqueKey("TmpFullPathFilename", TmpFullPathFilename);
            throw;
        }
    }

    public override bool IsChanged(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        return SharedFileGenerator.IsFileChanged(FullPathFilename, TmpFullPathFilename, [GetConfig(currentDeployedConfigInDatabase)], _logger, true);
    }
}
