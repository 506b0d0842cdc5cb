/*
 * Meeting id, resource id and region identifying a VeldeLor meeting linked to a gateway payload.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models;

public class VeldeLorMetadata
{
    public string? VeldeLorMeetingId { get; set; }
    public string? VeldeLorResourceId { get; set; }
    public string? VeldeLorRegion { get; set; }
}
