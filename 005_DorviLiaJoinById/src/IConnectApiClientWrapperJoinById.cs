/*
 * Contract for creating gateways for a batch of meetings, returning the per-item bulk response
 * list.
 */
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;

namespace DorviLia.JoinById;

public interface IConnectApiClientWrapperJoinById
{
    public Task<List<SaveGatewayBulkResponseV3Item>> CreateGatewaysBatch(List<MeetingToProvision> meetings, CancellationToken cancellationToken);
}
