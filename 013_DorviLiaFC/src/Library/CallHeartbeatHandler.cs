/*
 * Tracks live call sessions in memory from heartbeat messages. When a session shows a hangup, a
 * meeting-service disconnect or a heartbeat gap longer than the timeout, it writes an end time,
 * end reason and call details to the stored activity row. Heartbeats are merged into one shared
 * dictionary keyed by GatewayCallActivityID. CheckForDeadCalls scans that dictionary, and
 * DeclareCallDead updates the database and drops the entry. TryAddUnfinishedCallsFromDatabase
 * seeds the dictionary with sessions the database still lists as active, so calls that never send
 * another heartbeat still time out; meeting-detail messages skip the dictionary and update the
 * stored row directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Models;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.Library
{

	public class CallHeartbeatHandler
	{
		/// <summary>
		/// Shared by heartbeat merging, the dead-call scan and database seeding; entries are
		/// removed only by DeclareCallDead.
		/// </summary>
		public ConcurrentDictionary<string, MonitoredCallsession> CallHeartbeats { get; }
		/// <summary>
		/// Public and writable, and read on every check, so a changed value applies from the next
		/// scan onward.
		/// </summary>
		public TimeSpan MaxTimeAfterHeartbeatBeforeDeclaringDead;
		private ISynergyConnectRepository _connectRepository;
		private ILogger<CallHeartbeatHandler> _logger;

		private readonly CallsessionEndreasonConcluder _endReasonConcluder;

		public CallHeartbeatHandler(ISynergyConnectRepository synergyConnectRepository, ILogger<CallHeartbeatHandler> logger)
		{
			_connectRepository = synergyConnectRepository;
			_logger = logger;

			CallHeartbeats = new ConcurrentDictionary<string, MonitoredCallsession>();

			// A session whose last activity was at time T counts as dead only once the current
			// time is strictly past T plus five minutes.
			MaxTimeAfterHeartbeatBeforeDeclaringDead = TimeSpan.FromMinutes(5);

			_endReasonConcluder = new CallsessionEndreasonConcluder();
		}

		public void HandleNewCallHeartbeat(CallMonitorDataClass callHeartbeatWithInfo)
		{
			try
			{
				// Exceptions are logged and swallowed here, so one bad heartbeat never propagates
				// to the caller.
				AddOrUpdateMonitoredWithDataFromReceivedHeartbeat(callHeartbeatWithInfo);
			}
			catch (Exception ex)
			{
				_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when handling heartbeat event from RabbitMq for call session with gatewayCallId '{callHeartbeatWithInfo?.GatewayCallActivityID}'.");
			}
		}

		public async Task HandleUpdateCallsessionWithMeetinginfo(CallMeetingDetail updatedMeetingInfo)
		{
			try
			{
				var existingCallsession = await _connectRepository.Get_gatewaycallActivity_byId(updatedMeetingInfo.GatewayCallActivityId);
				// With no stored row the details are dropped, not kept for a later retry.
				if (existingCallsession == null)
				{
					_logger.JalviviaWarning($"Received meeting details for meeting with GatewayCallActivityId '{updatedMeetingInfo.GatewayCallActivityId}', but the call session does not exist in the database.");
					return;
				}

				existingCallsession.MeetingTypeIdentifier = updatedMeetingInfo.MeetingTypeIdentifier;
				// SipToSip sessions take their meeting link, id and password from the
				// VideoConference fields; every other meeting type uses the Meeting fields.
				if (updatedMeetingInfo.MeetingTypeIdentifier == "SipToSip")
				{
					existingCallsession.MeetingURL = updatedMeetingInfo.VideoConferenceUri;
					existingCallsession.MeetingId = updatedMeetingInfo.VideoConferenceId;
					existingCallsession.MeetingPassword = updatedMeetingInfo.VideoConferencePassword;
				}
				else
				{
					existingCallsession.MeetingURL = updatedMeetingInfo.MeetingUrl;
					existingCallsession.MeetingId = updatedMeetingInfo.MeetingId;
					existingCallsession.MeetingPassword = updatedMeetingInfo.MeetingPassword;
				}
				// Set on every meeting-details message, so a repeated message moves the start time
				// forward.
				existingCallsession.ActualStartAt = DateTimeOffset.UtcNow;
				await _connectRepository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(existingCallsession);
			}
			catch (Exception ex)
			{
				_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when handling a meeting meeting info message from RabbitMq for call session with GatewayCallActivityId '{updatedMeetingInfo?.GatewayCallActivityId}'.");
			}
		}


		private void AddOrUpdateMonitoredWithDataFromReceivedHeartbeat(CallMonitorDataClass callHeartbeatWithInfo)
		{
			MonitoredCallsession wantedCallsession;
			// An unknown id gets a fresh session object; the merge below fills in its id, so the
			// key exists before AddOrUpdate uses it.
			if (!CallHeartbeats.TryGetValue(callHeartbeatWithInfo.GatewayCallActivityID, out wantedCallsession))
			{
				wantedCallsession = new MonitoredCallsession();
			}
			MergeFreshHeartbeatIntoMonitored(callHeartbeatWithInfo, wantedCallsession);
			// The merge mutates the object in place, so an existing entry is already updated;
			// AddOrUpdate mainly inserts new sessions and otherwise stores the same instance
			// again.
			CallHeartbeats.AddOrUpdate(wantedCallsession.GatewayCallActivityID, wantedCallsession, (string key, MonitoredCallsession oldValue) =>
			{
				return wantedCallsession;
			});
		}

		/// <summary>
		/// Takes a fresh tick over the merged object by passing in a heartbeat object from RabbitMq and a session-in-service monitoringobject to merge the information between them into the existing monitor object:
		/// 
		/// Mutates the monitored callsession with the newest information, exception being statehistory, which is only updated if the heartbeat state history is longer.
		/// This is to handle instances where heartbeat messages are sent in random order, since heartbeat messages get a new timestamp each time they are pushed on to rabbitMq by the microservice.
		/// </summary>
		private void MergeFreshHeartbeatIntoMonitored(CallMonitorDataClass heartbeatMessage, MonitoredCallsession monitored)
		{
			monitored.GatewayCallActivityID ??= heartbeatMessage.GatewayCallActivityID;
			// Keeps the later timestamp so an out-of-order heartbeat cannot move activity back,
			// e.g. stored 40 s and a late heartbeat of 35 s leaves 40 s.
			monitored.TimeLastActive = heartbeatMessage.TimeStamp > monitored.TimeLastActive ? heartbeatMessage.TimeStamp : monitored.TimeLastActive;
			// Set once, from the first heartbeat merged; sessions seeded from the database keep
			// null until one arrives.
			monitored.TimeFirstHeartbeatReceived ??= heartbeatMessage.TimeStamp;

			// Sticky: once any heartbeat reports a hangup, later heartbeats cannot clear it.
			monitored.HangupPressed = heartbeatMessage.HangupPressed || monitored.HangupPressed;
			// A heartbeat with an empty URL does not erase a URL already known.
			monitored.MeetingUrl = string.IsNullOrEmpty(heartbeatMessage.MeetingURL) ? monitored.MeetingUrl : heartbeatMessage.MeetingURL;
			// A null stored history, as on seeded sessions, is replaced by any non-null one;
			// otherwise only a strictly longer history wins, e.g. stored length 3 against incoming
			// length 2 keeps the stored array.
			monitored.StateHistory = heartbeatMessage.StateHistory != null &&
									 ((monitored.StateHistory == null || heartbeatMessage.StateHistory.Length > monitored.StateHistory.Length)) ?
									 heartbeatMessage.StateHistory : monitored.StateHistory;
			
			// Either the current state or any entry in the heartbeat's history can set the flag,
			// and neither line ever resets it to false.
			monitored.DisconnectedFromMeetingService = heartbeatMessage.State == "DisconnectedFromMeetingService" ? true : monitored.DisconnectedFromMeetingService;
			monitored.DisconnectedFromMeetingService = (heartbeatMessage.StateHistory != null && heartbeatMessage.StateHistory.Contains("DisconnectedFromMeetingService")) ? true : monitored.DisconnectedFromMeetingService;
		}

		public async Task CheckForDeadCalls()
		{
			try
			{
				// ConcurrentDictionary enumeration tolerates the removals DeclareCallDead makes
				// during this loop; dead sessions are handled one at a time.
				foreach (var callsession in CallHeartbeats)
				{
					if (ShouldBeDeclearedDead(callsession.Value))
					{
						await DeclareCallDead(callsession.Value);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying check and fix ended calls.");
			}
		}

		/// <summary>
		/// Checks if the call session holds any indication that the call has ended in some way.
		/// </summary>
		private bool ShouldBeDeclearedDead(MonitoredCallsession callsession)
		{
			// The checks run in this order, so a hangup is logged as a hangup even if heartbeats
			// also stopped.
			if (callsession.HangupPressed)
			{
				_logger.JalviviaDebug($"Should declare ended (hang up); Call with call with activityId '{callsession.GatewayCallActivityID}'.");
				return true;
			}
			if (callsession.DisconnectedFromMeetingService)
			{
				_logger.JalviviaDebug($"Should declare ended (meeting-disconnect); Call with call with activityId '{callsession.GatewayCallActivityID}'.");
				return true;
			}
			if (DateTimeOffset.UtcNow > callsession.TimeLastActive + this.MaxTimeAfterHeartbeatBeforeDeclaringDead)
			{
				_logger.JalviviaDebug($"Should declare ended (heartbeat stopped); Call with call with activityId '{callsession.GatewayCallActivityID}'.");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Fixes end endreason by inferring the end reason based on the signal in the session's monitored statehistory and updating it.
		/// </summary>
		private async Task DeclareCallDead(MonitoredCallsession callInfo)
		{
			try
			{
				var relatedActivity = await _connectRepository.Get_gatewaycallActivity_byId(callInfo.GatewayCallActivityID);

				// Rows that already have an end time or end reason are left as they are, but the
				// session is still removed from the dictionary below.
				if ((relatedActivity.ActualEndAt == null) &&
					string.IsNullOrWhiteSpace(relatedActivity.EndReason))
				{
					// Fix when the call ended
					relatedActivity.ActualEndAt = callInfo.TimeLastActive;

					// A null history becomes an empty list, so both the concluder and the join
					// always receive a list.
					List<string> callStateHistory = callInfo.StateHistory?.ToList() ?? new List<string>();

					// Fix why the call ended
					relatedActivity.EndReason = _endReasonConcluder.ConcludeEndreason(callStateHistory, false);
					// ZeroHeartbeats is true for sessions seeded from the database that never
					// received a heartbeat.
					relatedActivity.CallDetails = JsonConvert.SerializeObject(new CallDetails
					{
						CallStateHistory = string.Join(", ", callStateHistory),
						HangupPressed = callInfo.HangupPressed,
						DisconnectedFromMeetingService = callInfo.DisconnectedFromMeetingService,
						ZeroHeartbeats = callInfo.TimeFirstHeartbeatReceived == null
					});

					_logger.JalviviaDebug($"Updating DB: Setting end reason to {relatedActivity.EndReason} and end time to {relatedActivity.ActualEndAt} for call with id {callInfo.GatewayCallActivityID}");

					await _connectRepository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(relatedActivity);
				}

				// Reached whether or not the row was written; if an earlier step throws, the entry
				// stays and the next scan retries it.
				CallHeartbeats.Remove(callInfo.GatewayCallActivityID, out _);
			}
			catch (Exception ex)
			{
				_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to update end reason");
			}
		}

		public async Task<bool> TryAddUnfinishedCallsFromDatabase()
		{
			try
			{
				// Returns false only when reading the active list fails; a failure on a single
				// entry is logged and the remaining entries still load.
				foreach (var entry in await _connectRepository.GetActiveCallsessions())
				{
					try
					{
						// Only add if this is not already in the dictionary
						if (!CallHeartbeats.TryGetValue(entry.Id, out _))
						{
							// Ids already tracked from heartbeats are skipped, so their merged
							// state is not overwritten.
							var entryAsMonitoredCallsession = ActivityToMonitoredCallsession(entry);
							CallHeartbeats.TryAdd(entryAsMonitoredCallsession.GatewayCallActivityID, entryAsMonitoredCallsession);
						}
					}
					catch (Exception ex)
					{
						_logger.JalviviaWarning($"Failed with '{ex.Message}' when trying to cache the unfinished call '{entry.Id}' from the database.");
					}

				}

				return true;
			}
			catch (Exception ex)
			{
				_logger.JalviviaWarning($"Failed with '{ex.Message}' when trying to cache unfinished calls from the database.");
				return false;
			}
		}

		private MonitoredCallsession ActivityToMonitoredCallsession(GatewayCallActivity activity)
		{
			if (activity == null)
			{
				return null;
			}

			// TimeLastActive is set to now, which gives each seeded session a full timeout window
			// before heartbeat silence can end it. A null StateHistory lets the first heartbeat's
			// history replace it.
			var monitoredCallsession = new MonitoredCallsession
			{
				GatewayCallActivityID = activity.Id,
				TimeLastActive = DateTimeOffset.UtcNow,
				TimeFirstHeartbeatReceived = null,
				StateHistory = null
			};

			return monitoredCallsession;
		}
	}
}
