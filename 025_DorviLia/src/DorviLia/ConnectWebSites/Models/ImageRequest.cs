/*
 * Bundles a call id, a tenant id and a static-meeting flag for an image request, set by the
 * constructor and mutable afterwards.
 */
namespace DorviLia.ConnectWebSites.Models;

public class ImageRequest
{
    public ImageRequest(string callId, string tenantId, bool isStaticMeeting)
    {
        CallId = callId;
        TenantId = tenantId;
        this.isStaticMeeting = isStaticMeeting;
    }

    public string CallId { get; set; }
    public string TenantId { get; set; }
    public bool isStaticMeeting { get; set; }
}
