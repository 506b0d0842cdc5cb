/*
 * Links a gateway call to the VeldeLor meeting id, resource id and region stored for it.
 */
namespace DorviLia.FC.Library.Models;

public class GatewayCallMetaData : SynergyConnectBaseObject
{
   public string Id { get; set; }

   public string GatewayCallId { get; set; }

   public string VeldeLorMeetingId { get; set; }

   public string VeldeLorResourceId { get; set; }

   public string VeldeLorRegion { get; set; }


}
