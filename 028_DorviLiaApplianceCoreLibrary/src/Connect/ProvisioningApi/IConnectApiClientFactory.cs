/*
 * A single factory method that produces IConnectApiClient instances.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi
{
    public interface IConnectApiClientFactory
    {
        IConnectApiClient Create();
    }
}
