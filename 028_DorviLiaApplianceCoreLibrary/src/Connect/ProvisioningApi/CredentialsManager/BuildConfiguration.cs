namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;

public class BuildConfiguration : IBuildConfiguration
{
    public bool IsDebugBuild =>
    #if DEBUG
        true;
    #else
        false;
    #endif
}
