namespace DorviLia.JoinById;

/// <summary>
/// Turns configured group memberships into the calendar list used for scanning.
/// </summary>
public interface IM365GroupReader
{
    /// <summary>
    /// Will get the configured M365 groups and their member mail addresses
    /// </summary>
    Task<List<string>> GetCalendarsFromGroups(CancellationToken cancellationToken);
}
