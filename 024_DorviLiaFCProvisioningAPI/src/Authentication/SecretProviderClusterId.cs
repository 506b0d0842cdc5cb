/*
 * Secret provider whose default input is the CLUSTER_ID environment variable, read once when
 * constructed.
 */
namespace DorviLia.FC.ProvisioningAPI.Authentication
{
    public class SecretProviderClusterId : SecretProviderBase, ISecretProviderClusterId
    {
        public SecretProviderClusterId(string overriddenSecret = null) : base (Environment.GetEnvironmentVariable("CLUSTER_ID"), overriddenSecret)
        {
        }
    }
}
