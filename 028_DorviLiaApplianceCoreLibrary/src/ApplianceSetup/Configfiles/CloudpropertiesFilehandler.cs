using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles.FileStructures;
using DorviLia.Appliance.Core.Library.Cloud;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;

/// <summary>
/// One file for each appliance, containing configured machine-specific attributes - like machine-name in demand by containerworkloads etc
/// </summary>
public class CloudpropertiesFilehandler : BaseKeyvalueConfigfilehandler, ICloudpropertiesFilehandler
{
    /// <summary>
    /// Resolved once, at type initialisation. The second path is the older location under the root
    /// folder, which is still read when the new file is missing.
    /// </summary>
    private static string _path = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "cloud_properties");
    private static string _pathOldExpired = Path.Combine(FilepathsHelper.Get_rootfolder(), "cloud_properties");

    /// <summary>
    /// When set, every factory returns this same instance, whatever read or write mode was asked
    /// for.
    /// </summary>
    public static CloudpropertiesFilehandler CloudpropertiesFilehandlerOverride { private get; set; }

    /// <summary>
    /// Get a handler that reads but NEVER writes
    /// </summary>
    public static CloudpropertiesFilehandler GetReadonlyfilehandler()
    {
        if (CloudpropertiesFilehandlerOverride != null)
        {
            return CloudpropertiesFilehandlerOverride;
        }

        // Nothing is read until FileLoad is called, so the properties hold type defaults until
        // then.
        return new CloudpropertiesFilehandler(allowSaving: false, autoLoad: false);
    }

    public static CloudpropertiesFilehandler GetReadonlyfilehandler_andReadfileNow()
    {
        if (CloudpropertiesFilehandlerOverride != null)
        {
            return CloudpropertiesFilehandlerOverride;
        }

        return new CloudpropertiesFilehandler(allowSaving: false, autoLoad: true);
    }

    public static CloudpropertiesFilehandler GetReadwriteHandler_createEmptyFileIfNotExists()
    {
        if (CloudpropertiesFilehandlerOverride != null)
        {
            return CloudpropertiesFilehandlerOverride;
        }

        return new CloudpropertiesFilehandler(allowSaving: true, autoLoad: true); // This line of code SHOULD not exist in controllers or similar!
    }

    /// <summary>
    /// Passes itself as parent, so every public property below becomes a key. The names are already
    /// uppercase, and reading uppercases keys anyway.
    /// </summary>
    private CloudpropertiesFilehandler(bool allowSaving, bool autoLoad) : base(
        nameOfEmbeddedStructurefile: "cloud_properties.STRUCTURE",
        allowSaving: allowSaving,
        preloadedStructurefile: null,
        casingOfKeysInTheFileWhenWriting: CasingOfKeysInFileEnum.SameAsProperties
        )
    {
        var path = GetPath();
        base.Init(path, this, autoLoad);
    }

    private static string GetPath()
    {
        // Checked on the real filesystem, not through RawFilehandler.
        if (File.Exists(_path))
        {
            return _path;
        }
        if (File.Exists(_pathOldExpired))
        {
            return _pathOldExpired;
        }

        return _path; // We need to provide one, and we prefer to provide the new correct path, and then the first save on this Config file will save it on the new path
    }

    public int AzMachineProfileMaxCalls()
    {
        return AZ_MACHINE_PROFILE_MAX_CALLS;
    }

    public CloudPlatformsEnum PLATFORM { get; set; }
    public CloudEnvironmentsEnum CLOUD_ENVIRONMENT { get; set; }
    public string MACHINE_NAME { get; set; }
    public string AZ_CLOUD_ID { get; set; }
    public string AZ_RESOURCE_GROUP { get; set; }
    public string AZ_NETWORK_SECURITY_GROUP { get; set; }
    public string AZ_MACHINE_TYPE { get; set; }
    public string PUBLIC_IP { get; set; }
    public string AZ_REGION { get; set; }
    public string AZ_ZONE { get; set; }
    public string AZ_OS_DISK_TYPE { get; set; }
    public string AZ_DATA_DISK_TYPE { get; set; }
    public string SIP_DOMAIN { get; set; }
    /// <summary>
    /// Stays 0 when the file has no line for it.
    /// </summary>
    public int AZ_MACHINE_PROFILE_MAX_CALLS { get; set; }
    public string AZ_MACHINE_PROFILE_NAME { get; set; }
    public string SYSLOG_IP_ADDRESS { get; set; }
    public string AZ_BLOB_STORAGE_ACCESS_KEY { get; set; }
}
