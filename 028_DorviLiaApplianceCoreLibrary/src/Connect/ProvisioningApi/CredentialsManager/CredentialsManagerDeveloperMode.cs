/*
 * Credentials source used instead of CredentialsManager when the factory finds a debug build with
 * all three developer environment variables set. It returns one entry built from those variables,
 * with no caching.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;

public class CredentialsManagerDeveloperMode : ICredentialsManager
{
    /// <summary>
    /// The Tenant ID we are trying to connect to.
    /// </summary>
    public static string? GetTenantId => Environment.GetEnvironmentVariable(CredentialsManagerFactory.CONNECT_Developer_ENV_NAME_TenantId);

    /// <summary>
    /// The shared secret for our access to this tenant
    /// </summary>
    public static string? GetTenantClientSecret => Environment.GetEnvironmentVariable(CredentialsManagerFactory.CONNECT_Developer_ENV_NAME_TenantSecret);

    /// <summary>
    /// Each property reads the environment on every access, so changes to the variables show up on
    /// the next call.
    /// </summary>
    public static string? GetConnectApiUrl => Environment.GetEnvironmentVariable(CredentialsManagerFactory.CONNECT_Developer_ENV_NAME_BaseUrl);

    public List<Credentials> GetAllPapiCredentials()
    {
        return [new Credentials()
        {
            // Latitude and longitude stay 0, since nothing here sets them.
            CloudId = "DeveloperMode",
            ClientSecret = GetTenantClientSecret,
            TenantId = GetTenantId,
            PapiUrl = GetConnectApiUrl
        }];
    }

    public List<Credentials> GetAllPapiCredentials(ChangedConfigurationSet configurationSet)
    {
        // The configuration set is ignored; developer mode takes nothing from device
        // configuration.
        return GetAllPapiCredentials();
    }
}
