/*
 * Contract for sending a tenant request payload and asynchronously receiving the tenant response
 * payload.
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Models.Spapi;

namespace DorviLia.Appliance.Core.Library.Spapi;

public interface ISpapiClient
{
    Task<TenantResponsePayload> CreateClientRequestAsync(TenantRequestPayload request);
}
