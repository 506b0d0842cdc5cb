/*
 * Authentication payload pairing a tenant id with its client secret.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;

public class AuthPayloadRequest
{
    public string? TenantId { get; set; }
    public string? ClientSecret { get; set; }
}
