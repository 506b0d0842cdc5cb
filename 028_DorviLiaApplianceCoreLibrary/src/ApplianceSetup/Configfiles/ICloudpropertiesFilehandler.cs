namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;

/// <summary>
/// The machine's cloud_properties file, as the gateway launcher reads it.
/// </summary>
public interface ICloudpropertiesFilehandler
{
    /// <summary>
    /// AZ_MACHINE_PROFILE_MAX_CALLS; 0 when the file has no line for it.
    /// </summary>
    int AzMachineProfileMaxCalls();
}
