using Microsoft.Extensions.DependencyInjection;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;

public static class CredentialsManagerFactory
{
    /// <summary>
    /// The Tenant ID we are trying to connect to.
    /// If defined together with <see cref="CONNECT_Developer_ENV_NAME_BaseUrl"/> and <see cref="CONNECT_Developer_ENV_NAME_TenantSecret"/> we are in developer mode.
    /// </summary>    
    public const string CONNECT_Developer_ENV_NAME_TenantId = "DEVMODE_TENANTID";
    /// <summary>
    /// The shared secret for our access to this tenant
    /// </summary>
    public const string CONNECT_Developer_ENV_NAME_TenantSecret = "DEVMODE_TENANT_CLIENT_SECRET";
    /// <summary>
    /// Base URL for where to find CONNECT
    /// </summary>
    public const string CONNECT_Developer_ENV_NAME_BaseUrl = "DEVMODE_CONNECTAPI_URL";

    /// <summary>
    /// True only in DEBUG builds with all three variables set and non-blank; release builds never
    /// enter developer mode, whatever the environment holds.
    /// </summary>
    public static bool IsDeveloperModeAvailable(IBuildConfiguration? buildConfig = null)
    {
        // A null argument falls back to the compile-time build flag.
        buildConfig ??= new BuildConfiguration();
        if (!buildConfig.IsDebugBuild)
        {
            return false;
        }
        
        return !string.IsNullOrWhiteSpace(CredentialsManagerDeveloperMode.GetTenantId)
                && !string.IsNullOrWhiteSpace(CredentialsManagerDeveloperMode.GetTenantClientSecret)
                && !string.IsNullOrWhiteSpace(CredentialsManagerDeveloperMode.GetConnectApiUrl);
    }

    /// <summary>
    /// The choice is made once at registration; changing the environment afterwards does not switch
    /// implementations.
    /// </summary>
    public static void AddSynergyCredentialsManager(this IServiceCollection services)
    {
        if (IsDeveloperModeAvailable())
        {
            services.AddSingleton<ICredentialsManager, CredentialsManagerDeveloperMode>();
            return;
        }
        services.AddSingleton<ICredentialsManager, CredentialsManager>();
    }
}
