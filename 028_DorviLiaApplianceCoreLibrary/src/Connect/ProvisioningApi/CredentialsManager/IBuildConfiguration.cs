/*
 * Exposes a single read-only flag saying whether the build is a debug build.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager
{
    public interface IBuildConfiguration
    {
        bool IsDebugBuild { get; }
    }
}
