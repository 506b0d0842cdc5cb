/*
 * Stores one named status value per video system as a string, with its update time.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core;

public class EndpointStatusRow
{
    public string? VideosystemId { get; set; }
    public string? StatusName { get; set; }
    public string? StatusValue { get; set; }
    public DateTime DateUpdated { get; set; }
}
