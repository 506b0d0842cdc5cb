/*
 * Tracks a client waiting in the lobby, using call-monitor heartbeats. The private constructor
 * leaves FromHeartbeat as the only way to create an entry, and UpdateFrom refreshes it on later
 * heartbeats. Both stamp LastHeartbeatReceivedAt with the local UTC clock, not with a time carried
 * in the heartbeat.
 */
using DorviLia.Appliance.Core.Library.Models;
using System;

namespace DorviLia.FC.Library.Models;

/// <summary>
/// Represents an active client in the lobby
/// </summary>
public class LobbyCallEntry
{
   public string GatewayCallActivityId { get; private set; }
   public string GatewayCallId { get; private set; }
   public string TenantId { get; private set; }
   public string DisplayName { get; private set; }
   public string MeetingUrl { get; private set; }
   public string MeetingPlatformOrganizerId { get; private set; }
   public string MeetingPlatformTenantId { get; private set; }
   public DateTimeOffset LastHeartbeatReceivedAt { get; private set; }

   private LobbyCallEntry() { }

   public static LobbyCallEntry FromHeartbeat(CallMonitorDataClass heartbeat)
   {
      return new LobbyCallEntry
      {
         GatewayCallActivityId = heartbeat.GatewayCallActivityID,
         GatewayCallId = heartbeat.GatewayCallId,
         TenantId = heartbeat.TenantId,
         DisplayName = heartbeat.DisplayName,
         MeetingUrl = heartbeat.MeetingURL,
         MeetingPlatformOrganizerId = heartbeat.MeetingPlatformOrganizerId,
         MeetingPlatformTenantId = heartbeat.MeetingPlatformTenantId,
         LastHeartbeatReceivedAt = DateTimeOffset.UtcNow
      };
   }

   /// <summary>
   /// The ids and TenantId keep their values from the first heartbeat and are never changed here.
   /// It returns the same instance, so the call can be used inline.
   /// </summary>
   public LobbyCallEntry UpdateFrom(CallMonitorDataClass heartbeat)
   {
      DisplayName = heartbeat.DisplayName;
      MeetingUrl = heartbeat.MeetingURL;
      MeetingPlatformOrganizerId = heartbeat.MeetingPlatformOrganizerId;
      MeetingPlatformTenantId = heartbeat.MeetingPlatformTenantId;
      LastHeartbeatReceivedAt = DateTimeOffset.UtcNow;
      return this;
   }
}
