/*
 * Holds the fixed file system locations the launcher reads and writes, most of them built under
 * the DorviLia config or apps base folders once, when the class is first used.
 */
using DorviLia.Appliance.Core.Library;

namespace DorviLia.FC.GatewayLauncher.Helpers;

public static class GatewayLauncherPathHelper
{
    /// <summary>
    /// These are mutable static fields, not readonly, so any code can reassign them.
    /// </summary>
    public static string InitialContainerLogPath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "gateway");
    public static string DeadContainerLogsPath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "gateway", "dead_containers_logs");
    public static string BubbaJsPath = Path.Combine(FilepathsHelper.Get_appsfolder_BASE(), "dorvilia_bubbajs");
    public static string BubbaMediaPath = Path.Combine(FilepathsHelper.Get_appsfolder_BASE(), "dorvilia_bubbamedia");
    public static string BubbaGatewayMountedDirectory = Path.Combine("/", "home", "bubbagateway", "shared");
    public static string UbiTrustedCertsPath = Path.Combine("/","etc","pki","ca-trust", "source", "anchors");
    public static string SplashScreenFolderPath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "splash_screen_images");
    /// <summary>
    /// Lies inside InitialContainerLogPath, which is why GatewayLogBundleCollector skips a folder
    /// equal to this path when moving bundles.
    /// </summary>
    public static string SplashScreenCacheFolderPath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "gateway", "splash_screen_cache");
    public static string LocalCertsFolderPath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "certs", "local_cert");
}
