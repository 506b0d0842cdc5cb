/*
 * Contract for checking a client secret against the given tenant's stored one.
 */
namespace DorviLia.FC.ProvisioningAPI.Authentication
{
    public interface IClientSecretValidator
    {
        Task<bool> ClientSecretIsValid(string clientSecret, string tenantId);
    }
}
