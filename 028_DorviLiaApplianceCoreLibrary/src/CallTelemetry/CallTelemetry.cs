/*
 * Holds one call telemetry record: kind, source, tenant and activity identifiers, duration, string
 * tags and typed values. The identifiers fall back to placeholder text when they are not set.
 */
namespace DorviLia.Appliance.Core.Library.CallTelemetry;

public class CallTelemetry
{
    public string Kind { get; set; }

    public string Source { get; set; }

    // Per-telemetry-instance metadata
    public string TenantId { get; set; } = "unknown-tenant-id";

    public string GatewayCallActivityId { get; set; } = "unknown-gateway-call-activity-id";

    public int DurationMs { get; set; }

    public Dictionary<string, string> Tags { get; set; } = new();

    /// <summary>
    /// Defaults to the UTC time at which the object is constructed, not the time it is emitted or
    /// published.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    public Dictionary<string, CallTelemetryValue> Values { get; set; } = new();
}
