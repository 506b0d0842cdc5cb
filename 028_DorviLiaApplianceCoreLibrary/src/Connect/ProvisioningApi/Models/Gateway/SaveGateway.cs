/*
 * Version 3 save-gateway models in single and bulk forms. Bulk request items and bulk response
 * items both carry BulkItemId, which lets each result be paired with the item that produced it.
 */
using System.Net;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;

public class SaveGatewayBulkRequestItemV3
{
    public string? BulkItemId { get; set; }

    public string? GatewayId { get; set; }
    public DateTimeOffset? PlannedStartAtUtc { get; set; }
    public DateTimeOffset? PlannedEndAtUtc { get; set; }
    public string? MeetingTypeIdentifier { get; set; }
    public string? MeetingUrl { get; set; }
    public string? MeetingId { get; set; }
    public string? MeetingPassword { get; set; }
    public bool IsExternalOrganizer { get; set; }
    public bool LiveCaptionsEnabled { get; set; }
}

public class SaveGatewayRequestV3
{
    public string? GatewayId { get; set; }
    public DateTimeOffset? PlannedStartAtUtc { get; set; }
    public DateTimeOffset? PlannedEndAtUtc { get; set; }
    public string? MeetingTypeIdentifier { get; set; }
    public string? MeetingUrl { get; set; }
    public string? MeetingId { get; set; }
    public string? MeetingPassword { get; set; }
    public bool IsExternalOrganizer { get; set; }
    /// <summary>
    /// LiveCaptionsEnabled exists only in v3 among the shown gateway models.
    /// </summary>
    public bool LiveCaptionsEnabled { get; set; }
}

public class SaveGatewayBulkResponseV3Item
{
    public string? BulkItemId { get; set; }

    /// <summary>
    /// Status is per item, so one bulk response can mix successes and failures; StatusDescription
    /// holds the matching text.
    /// </summary>
    public HttpStatusCode StatusCode { get; set; }
    public string? StatusDescription { get; set; }

    public string? GatewayId { get; set; }
    public string? EndpointDialUri { get; set; }
    public string? CommonDialUri { get; set; }
}

/// <summary>
/// The single response returns the gateway id and both dial URIs, without a per-item status.
/// </summary>
public class SaveGatewayResponseV3
{
    public string? GatewayId { get; set; }
    public string? EndpointDialUri { get; set; }
    public string? CommonDialUri { get; set; }
}
