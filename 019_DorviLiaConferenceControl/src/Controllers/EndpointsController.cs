/*
 * Exposes admin-only JSON actions for the configured video endpoints: mute and unmute microphones,
 * dial, disconnect, and read call membership, status and people counts. Each control action checks
 * the id with IsValidEndpointId and records a usage counter. It then sends the command through
 * EndpointCommands and asks EndpointStatusChecker to confirm the new state, answering true only
 * when both report success. Status reads for SSH-controlled type 3 endpoints take the destination
 * and mute state from PolyEndpointStatusCache. People counts go through a core database meetings
 * client that the constructor builds from the configured admin credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using DorviLia.ConferenceControl.EndpointsManagement;
using DorviLia.ConferenceControl.Filters;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.ConferenceControl.Models.ViewModels;

namespace DorviLia.ConferenceControl.Controllers
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
	[Produces("application/json")]
	[Route("api/EndpointControl")]
	[ErrorOnExceptionFilter]
	[Authentication.AdminAuthorize]
	public class EndpointsController : Controller
	{
		private readonly ILogger<EndpointsController> _logger;
		private readonly UsageTracker _usageTracker;
		private EndpointCommands _commands;
		private EndpointStatusChecker _statusChecker;
		private ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient>
			_coreDBMeetingsBridgeFactory;

		private readonly PolyEndpointStatusCache _polyEndpointStatusCache;
		private ICoreMeetingsBridgeClient<CoreMeetingsBridgeClient> _coreDBMeetingsBridgeClient;
		private EndpointHelper _endpointHelper;
		private Models.Config.Config _config;

		private ScheduledConferencesCache _scheduledConferencesCache;

		public EndpointsController(
			EndpointCommands commands,
			EndpointStatusChecker statusChecker,
			Models.Config.Config config,
			EndpointHelper endpointHelper,
			ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> coreDBMeetingsBridgeFactory,
			PolyEndpointStatusCache polyEndpointStatusCache,
			ScheduledConferencesCache scheduledConferencesCache,
			ILogger<EndpointsController> logger,
			UsageTracker usageTracker)
		{
			this._config = config;
			_commands = commands;
			_statusChecker = statusChecker;
			_coreDBMeetingsBridgeFactory = coreDBMeetingsBridgeFactory;

			_polyEndpointStatusCache = polyEndpointStatusCache;
			// The client is created in the constructor from CoreDBsettings, so each controller
			// instance gets its own client built from the server address and admin credentials.
			_coreDBMeetingsBridgeClient =
				_coreDBMeetingsBridgeFactory.CreateClient(_config.CoreDBsettings.ServerAddress, _config.CoreDBsettings.AdminUsername,
					_config.CoreDBsettings.AdminPassword);
			_endpointHelper = endpointHelper;
			_scheduledConferencesCache = scheduledConferencesCache;
			_logger = logger;
			_usageTracker = usageTracker;
		}

		/// <summary>
		/// An id is accepted only if some configured endpoint has that UniqueId and either is not
		/// type 3, or is type 3 with PolyOptions.UseSSH true. A type 3 endpoint without SSH options
		/// therefore gets NotFound from every control action, which matches GetEndpointStatus
		/// marking it as having no mic or dial control.
		/// </summary>
		private bool IsValidEndpointId(string endpointId)
		{
			return _config.CoreDBvideoEndpoints["endpoints"].Any(ep =>
				ep.UniqueId == endpointId && (ep.EndpointType != 3 || ep?.PolyOptions?.UseSSH == true));
		}

		[HttpPut("MicrophonesMute/{endpointId}")]
		public async Task<ActionResult<bool>> MuteEndpointMicrophones(string endpointId)
		{
			if (!IsValidEndpointId(endpointId))
			{
				return NotFound();
			}

			_usageTracker.UpdateCounterAndTimestamp("control.action.endpoint.microphonesmute");
			// The time is captured before the command is sent and handed to the confirmation check
			// together with the expected "On" state.
			var requestSentAt = DateTime.UtcNow;
			bool microphonesMuted = await _commands.MicrophonesMute(endpointId);
			// The non-short-circuit & means the confirmation is awaited even when the command
			// returned false; the result is true only when both are true.
			if (microphonesMuted & await _statusChecker.ConfirmMuteStatus(endpointId, "On", requestSentAt))
			{
				return true;
			}

			return false;
		}

		[HttpPut("MicrophonesUnmute/{endpointId}")]
		public async Task<ActionResult<bool>> UnmuteEndpointMicrophones(string endpointId)
		{
			if (!IsValidEndpointId(endpointId))
			{
				return NotFound();
			}
			
			_usageTracker.UpdateCounterAndTimestamp("control.action.endpoint.microphonesunmute");
			// Same pattern as muting, but the confirmation expects the "Off" state.
			var requestSentAt = DateTime.UtcNow;
			bool microphonesUnmuted = await _commands.MircophonesUnmute(endpointId);
			if (microphonesUnmuted & await _statusChecker.ConfirmMuteStatus(endpointId, "Off", requestSentAt))
			{
				return true;
			}

			return false;
		}

		/*
		 * Handles the dialing of addresses from the CC to an endpoint.
		 * It will check if the uri being dialed is associated with a scheduled meeting.
		 * If so, the b2bua-sip headers will be added if it is enabled
		 */
		[HttpPost("Dial/{endpointId}")]
		public async Task<ActionResult<bool>> EndpointDial(string endpointId, string uri, string scheduledConferenceId)
		{
			if (!IsValidEndpointId(endpointId))
			{
				return NotFound();
			}

			// The literal text "null" is treated the same as a missing or empty uri and yields
			// NotFound.
			if (string.IsNullOrEmpty(uri) || uri == "null")
				return NotFound();

			_usageTracker.UpdateCounterAndTimestamp("control.action.endpoint.dial");
			var endpoint = _config.CoreDBvideoEndpoints["endpoints"].FirstOrDefault(x => x.UniqueId == endpointId);
			
			//uri check if is a scheduled meeting
			var matchedMeetingUri = await _scheduledConferencesCache.GetScheduledMeeting(scheduledConferenceId);
			// The uri is rewritten only when three things hold: scheduledConferenceId resolves to
			// a cached meeting, one of that meeting's resources has a GatewayUri equal to the
			// dialed uri, and the endpoint has macro settings. Otherwise it is dialed unchanged.
			if (matchedMeetingUri != null && matchedMeetingUri.Resources != null && matchedMeetingUri.Resources.Any(x => x.GatewayUri == uri)
			                             && endpoint?.VideosystemMacros != null)
			{
				uri = Appliance.Core.Library.Helpers.Text.UriHelper.AddDualScreenToUriIfEnabled(uri,
					endpoint.VideosystemMacros.ConnectDualScreenFeature,
					endpoint.VideosystemMacros.ConnectAlwaysDualScreenFeature);

				// Domain replacement runs on the uri already passed through the dual-screen step,
				// so both rewrites can apply to the same dial.
				uri = Appliance.Core.Library.Helpers.Text.UriHelper.ReplaceDomainInUriIfSipB2BUAEnabled(uri,
					_config.SipB2BUserAgentDomain,
					_config.IsSipB2BUserAgentEnabled(endpoint.RoomAddress, endpoint.VideosystemMacros.SipB2BUserAgent));
			}
			var requestSentAt = DateTime.UtcNow;
			bool successfulDialIn = await _commands.EndpointDial(endpointId, uri);
			// Confirmation looks for the possibly rewritten uri, not the one the caller sent.
			if (successfulDialIn & await _statusChecker.ConfirmEndpointInCall(endpointId, uri, requestSentAt))
			{
				return true;
			}

			return false;
		}

		[HttpPost("CallDisconnect/{endpointId}")]
		public async Task<ActionResult<bool>> DisconnectEndpoint(string endpointId, string callId)
		{
			if (!IsValidEndpointId(endpointId))
			{
				return NotFound();
			}
			
			_usageTracker.UpdateCounterAndTimestamp("control.action.endpoint.disconnect");
			bool successfulDisconnect = await _commands.DisconnectEndpoint(endpointId, callId);
			// Unlike mute and dial, no send time is captured; the disconnect is confirmed by
			// callId alone.
			if (successfulDisconnect & await _statusChecker.ConfirmEndpointCallDisconnect(endpointId, callId))
			{
				return true;
			}

			return false;
		}

		[HttpGet("ConnectedEndpoints/{uri}")]
		public async Task<List<string>> GetEndpointsInMeeting(string uri)
		{
			// No id validation happens here; the uri is passed straight to the status checker.
			var endpoints = await _statusChecker.GetEndpointsInCall(uri);
			return endpoints;
		}



		[HttpGet("ConnectedEndpointsNotInvited/{uri}")]
		public async Task<List<ScheduledResourceView>> GetEndpointsInMeetingWhichAreNotInvited(string uri, List<string> id)
		{
			List<ScheduledResourceView> resList = new List<ScheduledResourceView>();
			try
			{
				var endpointsInMeeting = await _statusChecker.GetEndpointsInCall(uri);
				//connected endpoints not invited to meeting
				var endpointsNotInvited = endpointsInMeeting.Except(id).ToList();
				if (endpointsNotInvited.Count < 1)
				{
					return resList;
				}
				var endpointsListStatus =
					await _statusChecker.GetMultipleEndpointsStatus(endpointsNotInvited);
				if (endpointsListStatus == null)
				{
					return resList;
				}
				// Ids the status checker reports that are not in the configured endpoint list are
				// skipped silently.
				foreach (var pair in endpointsListStatus)
				{
					var endpointData = _config.CoreDBvideoEndpoints["endpoints"].FirstOrDefault(ep => ep.UniqueId == pair.Key);
					if (endpointData != null)
					{
						ScheduledResourceView rData = new ScheduledResourceView();
						// The lookup reads the same key being iterated, so endpointStatus equals
						// pair.Value.
						endpointsListStatus.TryGetValue(pair.Key, out EndpointStatusData endpointStatus);
						rData.ResourceAsParticipantData = new ResourceAsParticipantData();
						rData.ResourceAsParticipantData.CopyFromEndpointsStatusData(endpointStatus);
						rData.ResourceAsParticipantData.Id = pair.Key;
						rData.DisplayName = endpointData.RoomAddress;
						rData.ResourceAsParticipantData.HasPeopleCount = endpointData.PeopleCountTracking;
						resList.Add(rData);
					}
				}

				return resList;
			}
			catch (Exception ex)
			{
				// Any failure is logged, and the list built so far is returned. It may be empty or
				// partly filled if the failure happened mid-loop.
				_logger.JalviviaError(ex, $"Could not check Endpoints connected to a meeting without invitation! {ex}");
				return resList;
			}
		}

		[HttpGet("Status/{endpointId}")]
		public async Task<ActionResult<ResourceAsParticipantData>> GetEndpointStatus(string endpointId)
		{
			// Any configured id is accepted here, including type 3 endpoints without SSH, unlike
			// the control actions.
			var endpoint = _config.CoreDBvideoEndpoints["endpoints"].FirstOrDefault(ep => ep.UniqueId == endpointId);
			if (endpoint == null)
			{
				return NotFound();
			}
			
			var res = new ResourceAsParticipantData();
			res.CopyFromEndpointsStatusData(await _statusChecker.GetEndpointStatus(endpointId));
			if (endpoint?.EndpointType == 3 && endpoint?.PolyOptions?.UseSSH == true)
			{
				// The endpoint is flagged in the cache before its cached destination and mute
				// state are read.
				_polyEndpointStatusCache.SetShouldCheckEndpoint(endpointId);

				res.DestinationAddress = _polyEndpointStatusCache.GetEndpointConnectedUri(endpointId);
				res.MicMuted = _polyEndpointStatusCache.IsEndpointMuted(endpointId);

				// Connection is inferred only from a non-empty cached destination; otherwise
				// IsConnected keeps the value copied from the status checker.
				if (!string.IsNullOrEmpty(res.DestinationAddress))
				{
					res.IsConnected = true;
				}
			}
			else if (endpoint?.EndpointType == 3)
			{
				res.SupportsMicControl = false;
				res.SupportsDialControl = false;
			}

			return res;
		}

		[HttpGet("PeopleCount/{uri}")]
		public async Task<int> GetPeopleCount(string uri)
		{
			// With no aliases the core query is skipped and 0 is returned.
			var aliasUris = _endpointHelper.GetAllAliases(_config.CoreDBvideoEndpoints["endpoints"], uri);
			//need check if all alias are emtpy, because in core query there is called list fo uri not empty.
			if (aliasUris.Count == 0)
			{
				return 0;
			}

			var peopleCount = await _coreDBMeetingsBridgeClient.GetPeopleCountAsync(aliasUris);
			return peopleCount;
		}
		
		[HttpGet("GetEndpoints")]
		public List<string> GetEndpoints()
		{
			// Only enabled endpoints are listed, and the result holds their URI values rather than
			// their UniqueId.
			var endpoints = _config.CoreDBvideoEndpoints["endpoints"].Where(e => e.Enabled)
				.Select(x => x.URI).ToList();
			return endpoints;
		}
	}
}
