/*
 * Input for testing all connections: the video systems arrive as one string, next to direct and
 * Webex proxy details and a Webex connection.
 */
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Config.Library.Models;

public class ConnectionTestAllPayload
{
    public string VideoSystemsString { get; set; }
    public ProxyServerDetails DirectProxyDetails { get; set; }
    public ProxyServerDetails WebexProxyDetails { get; set; }
    public WebexConnection WebexConnection { get; set; }
}
