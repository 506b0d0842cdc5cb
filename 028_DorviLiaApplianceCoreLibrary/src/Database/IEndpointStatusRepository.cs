using DorviLia.Appliance.Core.Library.Models.Core;

namespace DorviLia.Appliance.Core.Library.Database;

/// <summary>
/// Entries are keyed by video system id and status name. GetStatusValue may return either null or
/// empty for a missing entry, so test for both.
/// </summary>
public interface IEndpointStatusRepository
{
    void AddOrRemoveStatusValue(string videoSystemId, string statusname, string statusvalue);
    Task AddOrRemoveStatusValueAsync(string videoSystemId, string statusname, string statusvalue);
    List<EndpointStatusRow> GetAllStatusValues();

    /// <summary>
    /// Returns the value of the requested status, null or empty string if status doesn't exit
    /// </summary>
    string GetStatusValue(string videoSystemId, string statusname);

    List<EndpointStatusRow> GetStatusValues(string videoSystemId);

    List<EndpointStatusRow> GetAllStatusValues(string statusName, DateTime dateupdated);
    void RemoveStatusValue(string videoSystemId, string statusname);
    void UpdateStatusValues(string videoSystemId, Dictionary<string, string> statusValues);
}
