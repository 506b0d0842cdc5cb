/*
 * Request and response for a tenant's dial info; the response's GoDialUris list starts empty
 * rather than null.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;

public class TenantInfoGetRequestV4
{
    public string? TenantId { get; set; }
}

public class TenantInfoGetResponseV4
{
    public string? GoDialUri { get; set; }
    public string? TenantId { get; set; }
    public List<TenantDialUriInfoV4> GoDialUris { get; set; } = [];
}
