/*
 * Two versions of a gateway meeting payload; v2 adds the meeting id, password and
 * external-organizer flag to the v1 fields.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;

public class GatewayPayloadRequest_v1
{
    public string? Id { get; set; }
    public DateTimeOffset? PlannedStartAt_utc { get; set; }
    public DateTimeOffset? PlannedEndAt_utc { get; set; }
    public string? MeetingTypeIdentifier { get; set; }
    /// <summary>
    /// Buffer seconds are nullable, which separates an unset buffer from an explicit zero.
    /// </summary>
    public int? BufferStartSec { get; set; }
    public int? BufferEndSec { get; set; }
    public string? MeetingURL { get; set; }
    /// <summary>
    /// Defaults to true, so a payload built without setting it reports the call as active.
    /// </summary>
    public bool GatewayCallIsActive { get; set; } = true;
    public string? TenantId { get; set; }
    public VeldeLorMetadata? VeldeLorMetadata { get; set; }
}

public class GatewayPayloadRequest_v2
{
    public string? Id { get; set; }
    public DateTimeOffset? PlannedStartAt_utc { get; set; }
    public DateTimeOffset? PlannedEndAt_utc { get; set; }
    public string? MeetingTypeIdentifier { get; set; }
    public int? BufferStartSec { get; set; }
    public int? BufferEndSec { get; set; }
    public string? MeetingURL { get; set; }
    public string? MeetingId { get; set; }
    public string? MeetingPassword { get; set; }
    public bool IsExternalOrganizer { get; set; }
    public bool GatewayCallIsActive { get; set; } = true;
    public string? TenantId { get; set; }
    public VeldeLorMetadata? VeldeLorMetadata { get; set; }
}
