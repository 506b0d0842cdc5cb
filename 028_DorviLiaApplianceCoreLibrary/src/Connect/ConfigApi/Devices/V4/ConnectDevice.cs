/*
 * One device entry: its id, SIP URI, lobby auto-admit flag and SuiteVideoSystemId.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;

public class ConnectDevice
{
    public string Id { get; set; }
    public string SipUri { get; set; }
    public bool LobbyAutoAdmit { get; set; }
    public string SuiteVideoSystemId { get; set; }
}
