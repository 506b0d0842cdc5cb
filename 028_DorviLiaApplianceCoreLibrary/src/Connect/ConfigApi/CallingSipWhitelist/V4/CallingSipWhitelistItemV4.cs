/*
 * One whitelist entry, a SIP pattern per tenant; Id is nullable, so it may be omitted.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

public class CallingSipWhitelistItemV4
{
    public int? Id { get; set; }
    public string TenantId { get; set; }
    public string CallingSipPattern { get; set; }
}
