/*
 * Azure AD app settings. HasConfiguration is true only when both ClientId and ClientSecret contain
 * non-whitespace text, while TenantId and CallbackPath have defaults.
 */
namespace DorviLia.Appliance.Core.Library.Models.QuickConnect;

public class AzureAdCredentials
{
    public string TenantId = "organizations";
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }

    public string? InstanceURL { get; set; }

    public string CallbackPath = "/signin-oidc";

    public bool HasConfiguration => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}
