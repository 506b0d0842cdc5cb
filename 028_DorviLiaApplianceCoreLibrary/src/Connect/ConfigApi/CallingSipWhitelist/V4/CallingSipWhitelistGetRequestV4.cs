/*
 * Request for the whitelisted SIP patterns of one tenant.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

public class CallingSipWhitelistGetRequestV4
{
    public string TenantId { get; set; }
}
