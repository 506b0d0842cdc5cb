/*
 * Exposes admin-only JSON actions on participants found through the active-calls search cache:
 * read statistics and people counts, mute speakers, camera or microphone, and disconnect. A
 * participant's BridgeId is looked up in Cache.Bridges to get the IBridge that carries out the
 * call. Mute and disconnect actions share ParticipantAction, which applies one request to every
 * merged participant when there are any. People counts map the participant's address to configured
 * aliases and query the core database meetings client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using DorviLia.ConferenceControl.Filters;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Bridge;
using DorviLia.ConferenceControl.Models.Config;

namespace DorviLia.ConferenceControl.Controllers
{
	[Produces("application/json")]
	[Route("api/Participant")]
	[AdminAuthorize]
	[ErrorOnExceptionFilter]
	public class ParticipantController : Controller
	{
		private readonly ILogger<ParticipantController> _logger;

		private ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient>
			CoreDBMeetingsBridgeFactory;

		private readonly UsageTracker _usageTracker;

		private ICoreMeetingsBridgeClient<CoreMeetingsBridgeClient> CoreDBMeetingsBridgeClient;
		private EndpointHelper _endpointHelper;

		public Cache Cache { get; }
		public ActiveCallsSearchCacheWrapper SearchCache { get; }
		private GeneratedIdCache GeneratedIdCache { get; }
		private Models.Config.Config Config { get; set; }

		public ParticipantController(ILogger<ParticipantController> logger, Cache cache, ActiveCallsSearchCacheWrapper searchCache,
			GeneratedIdCache generatedIdCache, Models.Config.Config config, EndpointHelper endpointHelper,
			ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> coreDBbridgeFactory, UsageTracker usageTracker)
		{
			Cache = cache;
			SearchCache = searchCache;
			GeneratedIdCache = generatedIdCache;
			Config = config;
			CoreDBMeetingsBridgeFactory = coreDBbridgeFactory;
			_usageTracker = usageTracker;

			// The client is built once per controller instance from the configured core database
			// address and admin credentials.
			CoreDBMeetingsBridgeClient = coreDBbridgeFactory.CreateClient(Config.CoreDBsettings.ServerAddress,
				Config.CoreDBsettings.AdminUsername, Config.CoreDBsettings.AdminPassword);
			_endpointHelper = endpointHelper;
			_logger = logger;
		}


		/// <summary>
		/// Returns null when the participant is unknown or its BridgeId has no entry in
		/// Cache.Bridges.
		/// </summary>
		private async Task<IBridge> GetBridge(string participantId)
		{
			var participant = await SearchCache.GetParticipant(participantId);
			if (participant == null)
				return null;

			if (!Cache.Bridges.TryGetValue(participant.BridgeId, out var bridge))
				return null;

			return bridge;
		}

		[HttpGet("{participantId}/Statistics")]
		public async Task<ParticipantStatisticsViewModel> GetStatistics(string participantId)
		{
			var bridge = await GetBridge(participantId);
			if (bridge == null)
				return null; // arguably, this should be some HTTP status

			Models.Participant participant;
			// If the bridge's participant data already includes statistics, the participant is
			// simply read again from the search cache. Otherwise Cache fetches a copy with
			// statistics from the bridge.
			if (bridge.ParticipantContainsStatistics)
			{
				// this endpoint knows that the result will give the statistics
				participant = await SearchCache.GetParticipant(participantId);
				if (participant == null)
					return null;

				return new ParticipantStatisticsViewModel(participant);
			}

			// we need to fill the statistics in the participant
			participant = await Cache.GetParticipantWithStatistics(bridge, participantId);
			if (participant == null)
				return null;

			return new ParticipantStatisticsViewModel(participant);
		}
		
		[HttpGet("{participantId}/PeopleCount")]
		public async Task<int> GetPeopleCount(string participantId)
		{
			var participant = await SearchCache.GetParticipant(participantId);
			if (participant == null)
				return 0;
			
			// Aliases are resolved from the participant's Address; an unknown participant or no
			// aliases gives 0 without querying the core database.
			var aliasUris = _endpointHelper.GetAllAliases(Config.CoreDBvideoEndpoints["endpoints"], participant.Address);
			//need check if all alias are emtpy, because in core query there is called list fo uri not empty.
			if (aliasUris.Count == 0)
			{
				return 0;
			}

			var peopleCount = await CoreDBMeetingsBridgeClient.GetPeopleCountAsync(aliasUris);
			return peopleCount;
		}

		[HttpPut("{participantId}/MuteSpeakers")]
		public Task MuteSpeakers(string participantId, bool mute = true)
		{
			_usageTracker.UpdateCounterAndTimestamp("control.action.participant.mutespeakers");
			// The bridge call receives !mute, so the default mute=true passes false and mute=false
			// passes true; the same inversion applies to camera and microphone.
			return ParticipantAction(participantId, (bridge, partId) => bridge.ParticipantSpeakerAsync(partId, !mute));
		}

		[HttpPut("{participantId}/MuteCamera")]
		public Task MuteCamera(string participantId, bool mute = true)
		{
			_usageTracker.UpdateCounterAndTimestamp("control.action.participant.mutecamera");
			return ParticipantAction(participantId, (bridge, partId) => bridge.ParticipantVideoAsync(partId, !mute));
		}

		[HttpPut("{participantId}/MuteMicrophone")]
		public Task MuteMicrophone(string participantId, bool mute = true)
		{
			_usageTracker.UpdateCounterAndTimestamp("control.action.participant.mutemicrophone");
			return ParticipantAction(participantId, (bridge, partId) => bridge.ParticipantMicAsync(partId, !mute));
		}

		[HttpDelete("{participantId}")]
		public Task<IActionResult> DisconnectParticipant(string participantId)
		{
			_usageTracker.UpdateCounterAndTimestamp("control.action.participant.disconnect");
			return ParticipantAction(participantId, (bridge, partId) => bridge.ParticipantDisconnectAsync(partId));
		}

		/// <summary>
		/// A participant with merged participants is never acted on itself; each merged entry is
		/// resolved to its own bridge. The entries are processed one after another.
		/// </summary>
		private async Task<IActionResult> ParticipantAction(string participantId, Func<IBridge, string, Task> action)
		{
			var participant = await SearchCache.GetParticipant(participantId);
			if (participant == null)
				return BadRequest();

			var participants = new List<Models.Participant>();

			if (participant.MergedParticipants.Any())
			{
				participants.AddRange(participant.MergedParticipants);
			}
			else
			{
				participants.Add(participant);
			}

			foreach (var part in participants)
			{
				// An unknown bridge stops the loop with a 500, and entries handled before it have
				// already been acted on.
				if (!Cache.Bridges.TryGetValue(part.BridgeId, out var bridge))
				{
					_logger.JalviviaError("Unknown bridge " + part.BridgeId);
					return StatusCode(StatusCodes.Status500InternalServerError);
				}

				await action(bridge, part.Id);
			}

			return NoContent();
		}
	}
}
