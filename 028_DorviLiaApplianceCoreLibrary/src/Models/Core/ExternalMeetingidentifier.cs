/*
 * Links a meeting to an identifier from one external source, with value equality over meeting id,
 * source and identifier, so instances work in sets, Except and dictionaries.
 */
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.Models.Core;

[DebuggerDisplay("{ExternalMeetingSource} - {ExternalMeetingIdentifier}")]
public class ExternalMeetingidentifier : IEquatable<ExternalMeetingidentifier>
{
    public Guid Meeting_AutoId { get; set; }
    public string? ExternalMeetingSource { get; set; }
    public string? ExternalMeetingIdentifier { get; set; }

    public bool Equals(ExternalMeetingidentifier? other)
    {
        if (other == null)
            return false;
        return
            Meeting_AutoId == other.Meeting_AutoId &&
            ExternalMeetingIdentifier == other.ExternalMeetingIdentifier &&
            ExternalMeetingSource == other.ExternalMeetingSource;
    }

    public override bool Equals(object? obj) {
        return Equals(obj as ExternalMeetingidentifier);
    }

    /// <summary>
    /// Hashes the same three fields that Equals compares, so equal instances land in the same hash
    /// bucket.
    /// </summary>
    public override int GetHashCode() {
        return (Meeting_AutoId, ExternalMeetingSource, ExternalMeetingIdentifier).GetHashCode();
    }

    /// <summary>
    /// Compares the same fields as Equals but reads other without a null check, so it needs a
    /// non-null argument.
    /// </summary>
    public bool isIdentical(ExternalMeetingidentifier other)
    {
        return
            Meeting_AutoId == other.Meeting_AutoId &&
            ExternalMeetingIdentifier == other.ExternalMeetingIdentifier &&
            ExternalMeetingSource == other.ExternalMeetingSource;
    }
}
