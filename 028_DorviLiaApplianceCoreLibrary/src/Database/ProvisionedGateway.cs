/*
 * Holds one row of synergyjoin.gateways. Its property names match the table's columns, so query
 * results and upsert parameters map onto it by name.
 */
namespace DorviLia.Appliance.Core.Library.Database;

public class ProvisionedGateway
{
    public string Id { get; set; }
    public string? CloudId { get; set; }
    public string Uri { get; set; }
    public string? CommonDialUri { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string? MeetingId { get; set; }
    public string? MeetingUrl { get; set; }
    public string? ScheduledMeetingId { get; set; }
    public string? VideoSystemAddress { get; set; }
}
