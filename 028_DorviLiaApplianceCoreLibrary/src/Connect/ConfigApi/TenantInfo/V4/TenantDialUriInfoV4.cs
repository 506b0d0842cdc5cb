/*
 * One dial URI of a tenant, with its compact tenant id and type.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;

public class TenantDialUriInfoV4
{
    public string? CompactTenantId { get; set; }
    public string? Type { get; set; }
    public string? DialUri { get; set; }
}
