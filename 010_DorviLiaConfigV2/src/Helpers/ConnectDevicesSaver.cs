/*
 * Turns video system view models into ConnectDevice records and sends them all to the CONNECT
 * config API in one save request.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;

namespace DorviLia.ConfigV2.Helpers;

public class ConnectDevicesSaver : IConnectDevicesSaver
{
    private readonly IConnectApiClientFactory _connectApiClientFactory;

    public ConnectDevicesSaver(IConnectApiClientFactory connectApiClientFactory)
    {
        _connectApiClientFactory = connectApiClientFactory;
    }
    
    public async Task Save(IEnumerable<VideoSystemVM> videoSystems)
    {
        // A system is skipped if it is disabled, its URI is null or empty, or its UniqueId is null
        // or whitespace. A URI of spaces still passes. UniqueId fills both Id and
        // SuiteVideoSystemId.
        var connectDevices = videoSystems.Where(videoSystem => videoSystem.Enabled && !string.IsNullOrEmpty(videoSystem.URI) && !string.IsNullOrWhiteSpace(videoSystem.UniqueId)).Select(videoSystem => new ConnectDevice
        {
            Id = videoSystem.UniqueId,
            SuiteVideoSystemId = videoSystem.UniqueId,
            SipUri = videoSystem.URI,
            LobbyAutoAdmit = videoSystem.LobbyEnabled
        }).ToList();

        // A new client is created for each save. An empty list is still sent.
        var client = _connectApiClientFactory.Create();
        // CancellationToken.None means callers cannot cancel this request.
        await client.ConfigConnectDevicesSave(new ConnectDevicesSaveRequestV4 { ConnectDevices = connectDevices }, CancellationToken.None);
    }
}
