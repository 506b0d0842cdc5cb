/*
 * Request to delete one whitelist entry, identified by tenant and numeric id.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

public class CallingSipWhitelistDeleteRequestV4
{
    public string TenantId { get; set; }
    public int Id { get; set; }
}
