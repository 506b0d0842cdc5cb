/*
 * Contract for obtaining the cluster-derived secret key used to sign tokens.
 */
namespace DorviLia.FC.ProvisioningAPI.Authentication
{
    public interface ISecretProviderClusterId
    {
        string GetSecretKey();
    }
}
