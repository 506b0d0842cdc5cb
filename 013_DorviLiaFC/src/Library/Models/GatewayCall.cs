/*
 * Holds one provisioned gateway call row: meeting data, endpoint and common dial URIs with their
 * searchable forms, the planned UTC window, flags and the base timestamps. Clone returns a new
 * instance with every property copied, including CreatedAt_utc and ModifiedAt_utc.
 */
using System;
using System.Linq.Expressions;

namespace DorviLia.FC.Library.Models;

[System.Diagnostics.DebuggerDisplay("{Id} - {EndpointDialUri}")]
public class GatewayCall : SynergyConnectBaseObject
{
   public string Id { get;  set; }
   public string TenantId { get; set; }

   public string MeetingUrl { get;  set; }

   public string MeetingId { get;  set; }

   public string MeetingPassword { get;  set; }

   public string EndpointDialUri { get;  set; }

   public string CommonDialUri { get;  set; }

   public string EndpointDialUriSearchable { get;  set; }

   public string CommonDialUriSearchable { get;  set; }

   public DateTimeOffset? PlannedStartAt_utc { get;  set; }
   public DateTimeOffset? PlannedEndAt_utc { get;  set; }

   public string MeetingTypeIdentifier { get; set; }

   public bool GatewayCallIsActive { get; set; }

   public bool IsExternalOrganizer { get; set; }

   public bool LiveCaptionsEnabled { get; set; }

   /// <summary>
   /// Copies each property by assignment. Strings are immutable, so changing the clone never
   /// affects this instance. A property added to the class must also be added here, or clones will
   /// lose it.
   /// </summary>
   public GatewayCall Clone()
   {
      return new()
      {
         Id = Id,
         TenantId = TenantId,
         MeetingUrl = MeetingUrl,
      MeetingId = MeetingId,
      MeetingPassword = MeetingPassword,
      EndpointDialUri = EndpointDialUri,
      CommonDialUri = CommonDialUri,
      EndpointDialUriSearchable = EndpointDialUriSearchable,
      CommonDialUriSearchable = CommonDialUriSearchable,
      PlannedStartAt_utc= PlannedStartAt_utc,
      PlannedEndAt_utc= PlannedEndAt_utc,
      MeetingTypeIdentifier = MeetingTypeIdentifier,
      GatewayCallIsActive = GatewayCallIsActive,
      IsExternalOrganizer = IsExternalOrganizer,
      LiveCaptionsEnabled = LiveCaptionsEnabled, CreatedAt_utc = CreatedAt_utc,ModifiedAt_utc = ModifiedAt_utc
      };
   }
}
