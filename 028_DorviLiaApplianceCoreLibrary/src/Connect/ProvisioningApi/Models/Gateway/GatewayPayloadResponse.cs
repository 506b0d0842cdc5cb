/*
 * Each response extends the matching request; v1 adds lists of SIP access codes and URIs, and v2
 * swaps the URI list for endpoint and common dial URIs.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;

public class GatewayPayloadResponse_v1 : GatewayPayloadRequest_v1
{
    public List<string>? SipAccessCode { get; set; }
    public List<string>? SipUri { get; set; }
}

public class GatewayPayloadResponse_v2 : GatewayPayloadRequest_v2
{
    public List<string>? SipAccessCode { get; set; }
    public string? EndpointDialUri { get; set; }
    public string? CommonDialUri { get; set; }
}
