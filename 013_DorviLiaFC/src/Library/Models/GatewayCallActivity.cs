/*
 * Holds one session of a gateway call: who called, which URI was dialed, when it was initiated,
 * started and ended, which media host it used and why it ended. EndReason_asType turns the stored
 * end-reason string into the enum. ToCallMonitorDataClass projects the ids and display name for
 * the call monitor.
 */
using DorviLia.Appliance.Core.Library.Models;
using System;

namespace DorviLia.FC.Library.Models;

[System.Diagnostics.DebuggerDisplay("{Id} - {Mediahostname}({EndReason}) {InitiatedAt}, {ActualStartAt}-{ActualEndAt}, {Caller}")]
public class GatewayCallActivity : SynergyConnectBaseObject
{

   public string Id { get; set; }

   public string GatewayCallId { get; set; }

   public string Caller { get; set; }

   public DateTimeOffset? InitiatedAt { get; set; }

   public DateTimeOffset? ActualStartAt { get; set; }

   public DateTimeOffset? ActualEndAt { get; set; }

   public string SessionId { get; set; }

   public string EndReason { get; set; }

   public string Mediahostname { get; set; }
   
   public bool UsedCommonDialUri { get; set; }

   public string EndpointDisplayName { get; set; }

   public string CallDetails { get; set; }

   public bool DualScreen { get; set; }

   public bool ConnectGo { get; set; }


   public string TenantId { get; set; }

   /// <summary>
   /// Die letzte tatsächlich angerufen SIP-Uri, dies kann die Endpoint oder die Common-Uri sein.
   /// </summary>
   public string DialedUri { get; set; }

   /// <summary>
   /// Die Dial-Uri ohne zusätzliche Optionen
   /// </summary>
   public string DialedUriRaw { get; set; }

   public string MeetingTypeIdentifier { get; set; }

   public string MeetingURL { get; set; }

   public string MeetingId { get; set; }

   public string MeetingPassword { get; set; }

   public GatewaycallEndreasonEnum EndReason_asType()
   {
      // Parsing ignores case. A null or unrecognised string gives NOT_SET, while a numeric string
      // parses to that number even if no member has it.
      if(Enum.TryParse(EndReason, true, out GatewaycallEndreasonEnum endReason))
      {
         return endReason;
      }
      return GatewaycallEndreasonEnum.NOT_SET;
   }


   public CallMonitorDataClass ToCallMonitorDataClass()
   {
      // Only the display name and the two ids are filled; tenant, meeting URL and the other
      // monitor fields stay at their defaults.
      return new()
      {
         DisplayName = EndpointDisplayName,
         GatewayCallActivityID = Id,
         GatewayCallId = GatewayCallId,
      };
   }
}
