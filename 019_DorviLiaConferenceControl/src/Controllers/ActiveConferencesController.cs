/*
 * Serves the admin-only JSON API for running conferences. It lists and filters them, pages their
 * participants, and sends invite, mute, layout and lock commands. Conference and participant data
 * come from the active-calls search cache. Commands go to the IBridge objects in Cache.Bridges,
 * looked up by the bridge ids stored on each conference or participant. Route ids are
 * percent-decoded first, and before reaching a bridge they are mapped back through the
 * scheduled-conference and generated-id caches. Listings are cut to two items while the license
 * check fails, and most endpoints bump a named usage counter.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.Models.Bridge;
using DorviLia.ConferenceControl.Filters;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.ConferenceControl.Controllers
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    [Produces("application/json")]
    [Route("api/ActiveConferences")]
    [AdminAuthorize]
    [ErrorOnExceptionFilter]
    public class ActiveConferencesController : Controller
    {
        private readonly Microsoft.Extensions.Logging.ILogger<ActiveConferencesController> _logger;
        private Caching.Cache Cache { get; }
        public ActiveCallsSearchCacheWrapper SearchCache { get; }
        public ScheduledConferencesCache ScheduledConferencesCache { get; }
        private LicenseChecker LicenseChecker { get; }
        private GeneratedIdCache GeneratedIdCache { get; }
        /// <summary>
        /// How many conferences a listing returns while LicenseChecker.IsLicenseValid() is false.
        /// For example, a page of 10 matches is trimmed to its first 2.
        /// </summary>
        private readonly int totalConfsToShowInDemoMode = 2;
        

        private Config Config { get; }
        private ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> CoreDBMeetingsBridgeFactory;
        private readonly UsageTracker _usageTracker;
        /// <summary>
        /// Client for the CoreDB meetings service. It is built once per controller instance in the
        /// constructor and used by GetParticipants to read people counts.
        /// </summary>
        private ICoreMeetingsBridgeClient<CoreMeetingsBridgeClient> CoreDBMeetingsBridgeClient;
        private EndpointHelper _endpointHelper;

        public ActiveConferencesController(
            Caching.Cache cache, 
            ActiveCallsSearchCacheWrapper searchCache,
            ScheduledConferencesCache scheduledConferencesCache, 
            GeneratedIdCache generatedIdCache,
            LicenseChecker licenseChecker, 
            Config config, 
            EndpointHelper endpointHelper,
            Microsoft.Extensions.Logging.ILogger<ActiveConferencesController> logger,
            ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> coreDBbridgeFactory,
            UsageTracker usageTracker)
        {
            Cache = cache;
            SearchCache = searchCache;
            ScheduledConferencesCache = scheduledConferencesCache;
            GeneratedIdCache = generatedIdCache;
            LicenseChecker = licenseChecker;
            Config = config;
            CoreDBMeetingsBridgeFactory = coreDBbridgeFactory;
            _usageTracker = usageTracker;
            // The client is built from the CoreDB server address and admin credentials in Config,
            // so those settings must be readable when the controller is constructed.
            CoreDBMeetingsBridgeClient = coreDBbridgeFactory.CreateClient(Config.CoreDBsettings.ServerAddress, Config.CoreDBsettings.AdminUsername, Config.CoreDBsettings.AdminPassword);
            _endpointHelper = endpointHelper;
            _logger = logger;
        }

        /// <summary>
        /// Returns one page of running conferences. When id values are given, it instead returns
        /// every cached conference whose Id is in that list, unpaged. If privacy filter domains are
        /// configured, the request goes through FilterActiveConferences instead, and both id and
        /// the usage counter below are skipped.
        /// </summary>
        [HttpGet("GetActiveConferences")]
        public async Task<List<ConferenceViewModel>> GetActiveConferences(int pageIndex = 0, int pageSize = 10, List<string> id = null)
        {
            IEnumerable<Models.Conference> conferences;
            bool limitResults;

            if (Config.PrivacyFilterDomains != null && Config.PrivacyFilterDomains.Count > 0)
            {
                // The window runs from one day ago to a thousand years ahead and every other
                // criterion is empty, so in practice only the privacy domains narrow the result.
                var res = await FilterActiveConferences(null, null, DateTime.UtcNow.AddDays(-1).ToString(), DateTime.UtcNow.AddYears(1000).ToString(), pageIndex, pageSize, null, null, Config.GetPrivacyFilterDomains(),
                new List<string>(),
                new List<string>(),
                new List<string>(),
                new List<string>()
                );
                return res;
                
            }
            _usageTracker.UpdateCounterAndTimestamp("control.view.ongoingmeetings");
            List<ConferenceViewModel> result = new List<ConferenceViewModel>();
            var conferenceResult = new List<Models.Conference>();
            
            var searchResult = await SearchCache.GetConferences();
            conferences = searchResult;
            if (id != null && id.Any())
            {
                // Matching walks the cached conferences, so results keep cache order and a
                // repeated id in the request does not repeat a conference.
                conferenceResult.AddRange(conferences.Where(x => id.Contains(x.Id)));
                limitResults = false;
            }
            else
            {
                // Paging example: pageIndex 2 with pageSize 10 skips the first 20 conferences, and
                // the loop below stops after 10 more. With pageSize 0 the loop breaks before
                // adding anything, so the result is empty.
                conferenceResult.AddRange(conferences.Skip(pageIndex * pageSize));
                limitResults = true;
            }

            foreach (var c in conferenceResult)
            {
                // The size cap applies only in paged mode; an id lookup returns all its matches.
                if (limitResults && result.Count == pageSize)
                {
                    break;
                }
                var conferenceViewModel = new ConferenceViewModel(c, c.ScheduledMeeting);
                result.Add(conferenceViewModel);
            }

            // The license trim runs after paging, so an unlicensed caller sees the first two
            // conferences of the requested page, not of the whole list.
            if (!LicenseChecker.IsLicenseValid())
            {
                return result.Take(totalConfsToShowInDemoMode).ToList();
            }

            return result;
        }

        /// <summary>
        /// Forwards the caller's criteria to FilterActiveConferences. It adds the configured
        /// privacy domains, or an empty list when none are set, so the domain criterion always
        /// comes from Config rather than the query.
        /// </summary>
        [HttpGet("GetFilteredActiveConferences")]
        public async Task<List<ConferenceViewModel>> GetFilteredActiveConferences(
            string meetingSubject,
            string meetingOwner,
            string fromDate,
            string toDate,
            int pageIndex,
            int pageSize,
            string dialInUri,
            string meetingType,
            [FromQuery(Name = "invitees")] List<string> invitees,
            [FromQuery(Name = "participants")] List<string> participants,
            [FromQuery(Name = "rooms")] List<string> rooms,
            [FromQuery(Name = "warningtypes")] List<string> warningtypes)
        {
            var domains = Config.PrivacyFilterDomains != null && Config.PrivacyFilterDomains.Count > 0 ?
                Config.GetPrivacyFilterDomains() :
                new List<string>();
            var res = await FilterActiveConferences(meetingSubject, meetingOwner, fromDate, toDate, pageIndex, pageSize, dialInUri, meetingType, domains,
                invitees,
                participants,
                rooms,
                warningtypes
                );
            return res;
        }

        /// <summary>
        /// Builds search criteria from the arguments and asks the search cache for matches. It then
        /// pages and license-trims them exactly as GetActiveConferences does in paged mode.
        /// </summary>
        private async Task<List<ConferenceViewModel>> FilterActiveConferences(
            string meetingSubject,
            string meetingOwner,
            string fromDate,
            string toDate,
            int pageIndex,
            int pageSize,
            string dialInUri,
            string meetingType,
            [FromQuery(Name = "domains")] List<string> domains,
            [FromQuery(Name = "invitees")] List<string> invitees,
            [FromQuery(Name = "participants")] List<string> participants,
            [FromQuery(Name = "rooms")] List<string> rooms,
            [FromQuery(Name = "warningtypes")] List<string> warningtypes)
        {
            
            
            _usageTracker.UpdateCounterAndTimestamp("control.view.filteredongoingmeetings");
            List<ConferenceViewModel> result = new List<ConferenceViewModel>();
            var conferenceResult = new List<Models.Conference>();

            // The CustomViewCriteria constructor takes its arguments in a different order from
            // this method's parameters: domains sit between participants and rooms, and the dates
            // come after rooms. Keep that order when editing.
            var criteria = new CustomViewCriteria(meetingSubject, meetingOwner, dialInUri, meetingType, invitees, participants, domains, rooms, fromDate, toDate, warningtypes);
            var conferences = await SearchCache.SearchWithCriteria(criteria);
            conferenceResult.AddRange(conferences.Skip(pageIndex * pageSize));
            var limitResults = true;

            foreach (var c in conferenceResult)
            {
                if (limitResults && result.Count == pageSize)
                {
                    break;
                }
                var conferenceViewModel = new ConferenceViewModel(c, c.ScheduledMeeting);
                result.Add(conferenceViewModel);
            }

            if (!LicenseChecker.IsLicenseValid())
            {
                return result.Take(totalConfsToShowInDemoMode).ToList();
            }

            return result;
        }

        /// <summary>
        /// Returns one page of a conference's participants, with TotalCount covering all of them.
        /// For example, 23 participants with pageIndex 2 and pageSize 10 gives 3 entries and
        /// TotalCount 23. Each returned participant is then enriched with a people count from
        /// CoreDB.
        /// </summary>
        [HttpGet("{conferenceId}/Participants")]
        public async Task<ParticipantResult> GetParticipants(string conferenceId, int pageIndex = 0, int pageSize = 10)
        {            
            conferenceId = GetCorrectConferenceId(conferenceId);
            ParticipantResult res = new ParticipantResult();
            
            var result = await SearchCache.GetConferenceParticipants(conferenceId);

            res.Participants = result.Skip(pageIndex * pageSize).Take(pageSize).Select(x => new ParticipantViewModel(x)).ToList();
            res.TotalCount = result.Count;

            // One CoreDB request is awaited per participant in turn, so response time grows with
            // page size. A participant whose address has no aliases in the configured "endpoints"
            // list keeps its default count fields.
            foreach(var participant in res.Participants) {
                List<string> allAliases = _endpointHelper.GetAllAliases(Config.CoreDBvideoEndpoints["endpoints"], participant.Address);
                if (allAliases.Count == 0)
                    continue;

                int count = await CoreDBMeetingsBridgeClient.GetPeopleCountAsync(allAliases);

                // Counts below -10 leave the participant untouched. Exactly -10 sets
                // HasPeopleCount to false without storing a count. Any value above -10 sets it to
                // true and stores the count.
                if (count < -10)
                    continue;
                
                participant.HasPeopleCount = (count > -10);
                if (participant.HasPeopleCount)
                    participant.PeopleCount = count;
            }
            return res;
        }

        /// <summary>
        /// Maps an id to the one the bridge knows. A scheduled conference's id is first replaced by
        /// its original id. Then, if the generated-id cache holds original keys for that id, the
        /// first key is used. An id found in neither cache passes through unchanged.
        /// </summary>
        private string GetCorrectConfIdWhenScheduledOrClustered(string conferenceId)
        {
            string originalIdIfScheduled = string.IsNullOrEmpty(ScheduledConferencesCache.GetOriginalConferenceId(conferenceId)) ?
                conferenceId :
                ScheduledConferencesCache.GetOriginalConferenceId(conferenceId);

            string finalOriginalIdIfClusteredAsWell = GeneratedIdCache.GetOriginalConferenceKeys(originalIdIfScheduled).Count > 0 ?
                GeneratedIdCache.GetOriginalConferenceKeys(originalIdIfScheduled)[0] :
                originalIdIfScheduled;

            return finalOriginalIdIfClusteredAsWell;
        }

        /// <summary>
        /// Invites each posted participant into the conference and answers 204 after all invites
        /// finish. It returns 400 when the conference is unknown or a participant names a node
        /// outside the conference, and 500 when a bridge id is not in Cache.Bridges.
        /// </summary>
        [HttpPost("{conferenceId}/AddParticipants")]
        public async Task<IActionResult> AddParticipants(string conferenceId, [FromBody] AddParticipantModel[] participants)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.addparticipants");
            string confCallDestination = null;
            BasicmeetingtypeEnum meetingType;
            conferenceId = GetCorrectConferenceId(conferenceId);
            var conference = await SearchCache.GetConference(conferenceId);
            if (conference == null)
            {
                return BadRequest();
            }


            // A scheduled meeting with a dial-in URI uses the purified URI as the call
            // destination. Otherwise the first incoming participant whose destination contains
            // "teams" (case-insensitive) supplies it. If there is none, the destination stays
            // null.
            if (conference.IsScheduledMeeting && !string.IsNullOrEmpty(conference.ScheduledMeeting.DialinURI)) 
            {
                confCallDestination = Helpers.Helpers.PurifyTeamsDialInUri(conference.ScheduledMeeting.DialinURI);
            }
            else
            {
                List<Participant> outboundTeamsCheck = conference.Participants.Where(
                                                                    part => part.DestinationAddress.ToLower().Contains("teams")
                                                                    && part.Direction.Equals("incoming")).ToList();
                confCallDestination = outboundTeamsCheck.Count > 0 ? 
                                        outboundTeamsCheck[0].DestinationAddress : confCallDestination;
            }

            // Because && binds tighter than ||, this reads as teamsad_hoc OR (group_call AND a
            // destination was found). A group_call with no destination keeps its own type.
            if (conference.MeetingType == BasicmeetingtypeEnum.teamsad_hoc ||
                conference.MeetingType == BasicmeetingtypeEnum.group_call && confCallDestination != null)
            {
                meetingType = BasicmeetingtypeEnum.teamsad_hoc;
            }
            else
            {
                meetingType = conference.MeetingType;
            }

            // Every conference bridge is resolved up front and deduplicated by id, so an unknown
            // bridge returns 500 before any invite is sent.
            var bridges = new Dictionary<string, IBridge>();

            foreach(string bridgeId in conference.BridgeIds)
            {
                if (!bridges.ContainsKey(bridgeId))
                {
                    if (!Cache.Bridges.TryGetValue(bridgeId, out IBridge bridge))
                    {
                        _logger.JalviviaError($"Unknown bridge {bridgeId}");
                        return StatusCode(500);
                    }

                    bridges[bridgeId] = bridge;
                }
            }

            var tasks = new List<Task>();
            foreach (var participant in participants)
            {
                // With exactly one bridge, the participant's Node is not checked. The invite goes
                // to that bridge and targets the first merged conference when merged ones exist.
                if (bridges.Count == 1)
                {
                    var singleBridge = bridges.Values.First();
                    var c = conference;
                    if(conference.MergedConferences.Any())
                    {
                        c = conference.MergedConferences.First();
                    }
                    
                    // Invites start immediately and are only awaited together at the end, so they
                    // run concurrently.
                    tasks.Add(
                        singleBridge.ParticipantInviteAsync(
                            GetCorrectConfIdWhenScheduledOrClustered(c.Id),
                            c.Name,
                            participant.Uri,
                            participant.Bandwidth,
                            participant.Node,
                            participant.Protocol,
                            confCallDestination,
                            meetingType));
                    continue;
                }

                // For the moment we cant add a participant via cascade node
                if (!conference.BridgeIds.Contains(participant.Node) ||
                    !Cache.Bridges.TryGetValue(participant.Node, out var bridge))
                {
                    _logger.JalviviaError($"Unknown bridge node {participant.Node}");
                    return BadRequest();
                }

                
                // With several bridges, the target is the merged conference running on the
                // participant's chosen bridge. If none runs there, the request ends with 500.
                var cc = conference;
                if(conference.MergedConferences.Any())
                {
                    cc = conference.MergedConferences.FirstOrDefault(x => x.BridgeIds.Contains(bridge.Id));
                }

                if (cc == null)
                {
                    _logger.JalviviaError($"Couldn't find any conference with bridge {bridge.Id}");
                    return StatusCode(500);
                }

                tasks.Add(
                    bridge.ParticipantInviteAsync(
                        GetCorrectConfIdWhenScheduledOrClustered(cc.Id),
                        cc.Name,
                        participant.Uri,
                        participant.Bandwidth,
                        participant.Node,
                        participant.Protocol,
                        confCallDestination,
                        meetingType));
            }

            await Task.WhenAll(tasks);
            return NoContent();
        }

        /// <summary>
        /// The three mute endpoints share AllParticipantsAction and pass the inverse of mute to the
        /// bridge call. So mute=true sends false and mute=false sends true.
        /// </summary>
        [HttpPut("{conferenceId}/MuteAllParticipantSpeakers")]
        public Task<IActionResult> MuteAllParticipantSpeakers(string conferenceId, bool mute = true)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.muteallparticipantspeakers");
            conferenceId = GetCorrectConferenceId(conferenceId);
            return AllParticipantsAction(conferenceId, (bridge, participantId) => bridge.ParticipantSpeakerAsync(participantId, !mute));
        }

        [HttpPut("{conferenceId}/MuteAllParticipantCameras")]
        public Task<IActionResult> MuteAllParticipantCameras(string conferenceId, bool mute = true)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.muteallparticipantcameras");
            conferenceId = GetCorrectConferenceId(conferenceId);
            return AllParticipantsAction(conferenceId, (bridge, participantId) => bridge.ParticipantVideoAsync(participantId, !mute));
        }

        [HttpPut("{conferenceId}/MuteAllParticipantMicrophones")]
        public Task<IActionResult> MuteAllParticipantMicrophones(string conferenceId, bool mute = true)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.muteallparticipantmicrophones");
            conferenceId = GetCorrectConferenceId(conferenceId);
            return AllParticipantsAction(conferenceId, (bridge, participantId) => bridge.ParticipantMicAsync(participantId, !mute));
        }

        /// <summary>
        /// Sends layoutId to each merged conference's first bridge, or to the conference's own
        /// first bridge when nothing is merged. The alias is the first participant's destination
        /// address. The media node comes from the one BridgeConfigs entry matching the top-level
        /// conference's first bridge id. Single throws when zero or several entries match, and
        /// Participants[0] throws on an empty participant list.
        /// </summary>
        [HttpPut("{conferenceId}/ChangeAllParticipantLayouts")]
        public async Task<IActionResult> ChangeAllPraticipantsLayout(string conferenceId, string layoutId)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.changeallparticipantlayouts");
            conferenceId = GetCorrectConferenceId(conferenceId);
            var conference = await SearchCache.GetConference(conferenceId);
            if (conference == null)
            {
                return BadRequest();
            }

            
            // Merged conferences are updated one after another, each awaited before the next. A
            // missing bridge therefore stops the loop with 500 after earlier conferences may
            // already have changed layout.
            if(conference.MergedConferences.Any()){
                foreach(var conf in conference.MergedConferences)
                {
                    var bridgeId = conf.BridgeIds.FirstOrDefault();
                    if (!Cache.Bridges.TryGetValue(bridgeId, out var bridge))
                    {
                        return StatusCode(500);
                    }
                    var originalId = ScheduledConferencesCache.GetOriginalConferenceId(conf.Id);
                    var correctIdIfScheduled = string.IsNullOrEmpty(originalId) ? conf.Id : originalId;
                    var conferenceParams = new ConferenceLayoutParams
                    {
                        ConferenceId = GetCorrectConfIdWhenScheduledOrClustered(correctIdIfScheduled),
                        Layout = layoutId,
                        ConferenceAlias = conference.Participants[0].DestinationAddress,
                        ConferenceMediaNode = Config.BridgeConfigs.Single(b => b.Id == conference.BridgeIds.FirstOrDefault()).ConferenceAndProxyNode
                    };
                    await bridge.ConferenceLayoutAsync(conferenceParams);
                }
      
            }
            
            else
            {
                // Only the first bridge id is used. If the conference has none, FirstOrDefault
                // yields null and the dictionary lookup receives a null key.
                var bridgeId = conference.BridgeIds.FirstOrDefault();
                if (!Cache.Bridges.TryGetValue(bridgeId, out var bridge))
                {
                    return StatusCode(500);
                }
                    
                var originalId = ScheduledConferencesCache.GetOriginalConferenceId(conference.Id);
                var correctIdIfScheduled = string.IsNullOrEmpty(originalId) ? conference.Id : originalId;
                var conferenceParams = new ConferenceLayoutParams
                {
                    ConferenceId = GetCorrectConfIdWhenScheduledOrClustered(correctIdIfScheduled),
                    Layout = layoutId,
                    ConferenceAlias = conference.Participants[0].DestinationAddress,
                    ConferenceMediaNode = Config.BridgeConfigs.Single(b => b.Id == conference.BridgeIds.FirstOrDefault()).ConferenceAndProxyNode
                };
                await bridge.ConferenceLayoutAsync(conferenceParams);
            }
            
            
            return NoContent();
        }

        /// <summary>
        /// Route values may arrive percent-encoded. For example, "room%40site" becomes "room@site"
        /// here, which is the form used as a key by the search cache.
        /// </summary>
        private string GetCorrectConferenceId(string conferenceId)
        {
            var correctConferenceId = Uri.UnescapeDataString(conferenceId);

            return correctConferenceId;
        }

        /// <summary>
        /// Fetches the conference's participants from the search cache, starts action on each
        /// participant's own bridge, and awaits them all together. A participant on a bridge
        /// missing from Cache.Bridges returns 500. An empty participant list still yields 204.
        /// </summary>
        private async Task<IActionResult> AllParticipantsAction(string conferenceId, Func<IBridge, string, Task> action)
        {
            var participants = await SearchCache.GetConferenceParticipants(conferenceId);

            var tasks = new List<Task>();

            foreach (var participant in participants)
            {
                var bridgeId = participant.BridgeId;
                if (!Cache.Bridges.TryGetValue(bridgeId, out var bridge))
                {
                    return StatusCode(500);
                }

                tasks.Add(action(bridge, participant.Id));
            }

            await Task.WhenAll(tasks);

            return NoContent();
        }

        /// <summary>
        /// Locks or unlocks the conference on its first bridge, or each merged conference on its
        /// own first bridge in turn. It returns 400 for an unknown conference and 500 for an
        /// unknown bridge.
        /// </summary>
        [HttpPut("{conferenceId}/SetConferenceLock")]
        public async Task<IActionResult> SetConferenceLock(string conferenceId, bool locked)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.setconferencelock");
            conferenceId = GetCorrectConferenceId(conferenceId);

            var conference = await SearchCache.GetConference(conferenceId);
            if (conference == null)
            {
                return BadRequest();
            }

            // As with layouts, merged conferences are handled sequentially, so a failure partway
            // leaves earlier ones already locked or unlocked.
            if (conference.MergedConferences.Any())
            {
                foreach (var conf in conference.MergedConferences)
                {
                    var bridgeId = conf.BridgeIds.FirstOrDefault();
                    if (!Cache.Bridges.TryGetValue(bridgeId, out var bridge))
                    {
                        return StatusCode(500);
                    }
                    
                    await bridge.SetConferenceLockAsync(GetCorrectConfIdWhenScheduledOrClustered(conf.Id), locked);
                }
            }

            else
            {
                var bridgeId = conference.BridgeIds.FirstOrDefault();
                if (!Cache.Bridges.TryGetValue(bridgeId, out var bridge))
                {
                    return StatusCode(500);
                }
                    
                await bridge.SetConferenceLockAsync(GetCorrectConfIdWhenScheduledOrClustered(conference.Id), locked);
                
            }
            
            return NoContent();
        }
    }
}
