/*
 * Carries what is needed to create a gateway for a call: call and SIP identifiers, URIs, display
 * names, tenant, meeting data, certificates and extra environment variables. Nullable members are
 * optional. TestMode and DualScreen default to false, and the variables dictionary starts empty
 * rather than null.
 */
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class CreateGatewayContent
{
    public string GatewayCallId { get; set; }

    public string? GatewayCallActivityId { get; set; }
    public string SIPCallId { get; set; }
    public string ToURI { get; set; }
    public string FromURI { get; set; }
    public string DisplayName { get; set; }
    public string? SecondScreenDisplayName { get; set; }
    public string TenantId { get; set; }
    public string Type { get; set; }
    public string Url { get; set; }
    public bool TestMode { get; set; } = false;
    public string? MeetingId { get; set; }
    public string? MeetingPassword { get; set; }
    public bool DualScreen { get; set; } = false;
    public Dictionary<string, string> GatewayEnvironmentVariables { get; set; } = new ();
    public string? DeviceCertificate { get; set; }
    public string? DeviceCertificatePassword { get; set; }
    public string? DeviceCertificateCloudEnvironment { get; set; }
    public string? LobbyCertificate { get; set; }
    public string? LobbyCertificatePassword { get; set; }
    public string? LobbyCertificateCloudEnvironment { get; set; }

    /// <summary>
    /// Returns the whole object as JSON using Newtonsoft's default settings, so null members appear
    /// as JSON nulls rather than being omitted.
    /// </summary>
    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }
}
