namespace DorviLia.Core.Models;

/// <summary>
/// One finished gateway call, as read from synergyconnect.gatewaycallactivity and stored in
/// synergyreports.connectcdrs; the properties are the columns of both.
/// </summary>
public class GatewayCallActivityCdrModel : IDatabaseModel
{
    public string Id { get; set; } = string.Empty;
    public string? TenantId { get; set; }
    public string? GatewayCallId { get; set; }
    public DateTime? CreatedAt_utc { get; set; }
    public DateTime? ModifiedAt_utc { get; set; }
    public string? Caller { get; set; }
    public string? DialedUri { get; set; }
    public string? DialedUriRaw { get; set; }
    public string? MeetingTypeIdentifier { get; set; }
    public string? MeetingURL { get; set; }
    public string? MeetingId { get; set; }
    public string? MeetingPassword { get; set; }
    public string? SessionId { get; set; }
    public DateTime? InitiatedAt { get; set; }
    public DateTime? ActualStartAt { get; set; }
    public DateTime? ActualEndAt { get; set; }
    public string? EndReason { get; set; }
    public string? Mediahostname { get; set; }
    public string? EndpointDisplayName { get; set; }
    public bool UsedCommonDialUri { get; set; }
    public string? CallDetails { get; set; }
    public bool DualScreen { get; set; }
    public bool ConnectGo { get; set; }
}
