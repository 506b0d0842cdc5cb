/*
 * Finds a device's tenant id by its SIP URI, and upserts a tenant's Connect devices, returning an
 * int.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;

namespace DorviLia.FC.Library.Database;

public interface IConnectDevicesRepository
{
    Task<string?> GetTenantIdBySipUri(string sipUri);
    Task<int> UpsertForTenant(string tenantId, List<ConnectDevice> connectDevices);
}
