/*
 * Turns meetings to provision into bulk gateway save requests and sends them in one call to the
 * provisioning API client, returning its per-item responses.
 */
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;

namespace DorviLia.JoinById;

public class ConnectApiClientWrapperJoinById(
    ICredentialsManager provisioningApiCredentialsManager,
    IConnectApiClient papiClient)
    : IConnectApiClientWrapperJoinById
{
    private readonly IConnectApiClient _papiClient = papiClient;

    public async Task<List<SaveGatewayBulkResponseV3Item>> CreateGatewaysBatch(List<MeetingToProvision> meetings, CancellationToken cancellationToken)
    {
        // The planned end is always one hour after the start; for example, a meeting starting at
        // 09:00 UTC gets 10:00.
        var items = meetings.Select(x => new SaveGatewayBulkRequestItemV3
        {
            MeetingTypeIdentifier = x.MeetingType,
            MeetingId = x.MeetingId,
            MeetingPassword = x.MeetingPassword,
            MeetingUrl = x.MeetingUrl,
            PlannedStartAtUtc = x.StartTime,
            PlannedEndAtUtc = x.StartTime.AddHours(1)
        }).ToList();

        return await _papiClient.BulkSaveGateway30(items, cancellationToken: cancellationToken);
    }
}
