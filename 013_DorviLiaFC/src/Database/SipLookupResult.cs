/*
 * Holds a looked-up call's timing, end reason, session and media host.
 */
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.Database;

public class SipLookupResult
{
    public DateTimeOffset? InitiatedAt { get; set; }
    public DateTimeOffset? ActualEndAt { get; set; }
    public string? EndReason { get; set; }
    public string? SessionId { get; set; }
    public string? Mediahostname { get; set; }
    /// <summary>
    /// A call counts as ended once either field is set.
    /// </summary>
    public bool IsActive => ActualEndAt == null && EndReason == null;
}
