/*
 * Serves admin-only JSON endpoints for scheduled meetings: paged or by-id listing, filtered
 * listing, details, inviting participants, and reading or extending a meeting's allowed time.
 * Listings read meetings from ScheduledConferencesCache and look up each one by Id among the
 * active conferences from SearchCache. When a match exists, the ConferenceViewModel is built from
 * both the live conference and the meeting; otherwise it is built from the meeting alone. Details,
 * invitations and extensions go through a CoreDB meetings bridge client that the constructor
 * builds from configured credentials. When the license is not valid, listings are cut to their
 * first two entries.
 */
using Microsoft.AspNetCore.Mvc;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Extensions;
using DorviLia.ConferenceControl.Filters;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Licensing;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Appliance.Core.Library.UsageReport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.ConferenceControl.Controllers
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    [Route("api/ScheduledConferences"), Produces("application/json"), ErrorOnExceptionFilter, AdminAuthorize]
    public class ScheduledConferencesController : Controller
    {
        public ScheduledConferencesCache ScheduledConferencesCache { get; }
        public Caching.Cache Cache { get; }
        public ActiveCallsSearchCacheWrapper SearchCache { get; }
        private Config Config { get; }
        private LicenseChecker LicenseChecker { get; }
        private ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> CoreDBMeetingsBridgeFactory;
        private readonly UsageTracker _usageTracker;
        /// <summary>
        /// Number of results a listing returns when LicenseChecker reports the license as not
        /// valid.
        /// </summary>
        private readonly int totalConfsToShowInDemoMode = 2;
        /// <summary>
        /// Built once in the constructor and reused by GetDetails, InviteParticipants,
        /// GetMaxExtensionTime and ExtendMeeting.
        /// </summary>
        private ICoreMeetingsBridgeClient<CoreMeetingsBridgeClient> CoreDBMeetingsBridgeClient;
        public ScheduledConferencesController(ScheduledConferencesCache scheduledConferencesCache, Caching.Cache cache, ActiveCallsSearchCacheWrapper searchCache, Config config, LicenseChecker licenseChecker, ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> coreDBbridgeFactory, UsageTracker usageTracker)
        {
            ScheduledConferencesCache = scheduledConferencesCache;
            Cache = cache;
            SearchCache = searchCache;
            Config = config;
            LicenseChecker = licenseChecker;
            CoreDBMeetingsBridgeFactory = coreDBbridgeFactory;
            _usageTracker = usageTracker;
            // Reads Config.CoreDBsettings here, so that settings object must be present or
            // construction throws; controllers are created per request by default, so a client is
            // made per request.
            CoreDBMeetingsBridgeClient = coreDBbridgeFactory.CreateClient(
                    Config.CoreDBsettings.ServerAddress,
                    Config.CoreDBsettings.AdminUsername,
                    Config.CoreDBsettings.AdminPassword
                );
        }

        /// <summary>
        /// Uses List.Find on the active-conference list, which gives null when no Id matches, and
        /// then falls back to the meeting-only view model with Cache.NodeOverride. The .Result call
        /// blocks the request thread until the search cache task completes.
        /// </summary>
        private ConferenceViewModel CreateAndPopulateConfViewModelWithBridgeData(SynergyControlMeeting apiMeeting)
        {
            var matchingActiveConf = SearchCache.GetConferences().Result.Find(x => x.Id.Equals(apiMeeting.Id));
            if (matchingActiveConf != null)
            {
                return new ConferenceViewModel(matchingActiveConf, apiMeeting);
            }
            return new ConferenceViewModel(apiMeeting, Cache.NodeOverride);
        }

        /// <summary>
        /// Mutates and returns the same dictionary; TryAdd keeps the first conference stored under
        /// an Id, so a repeated meeting Id does not overwrite or throw.
        /// </summary>
        private Dictionary<string, Conference> GetMatchingActiveConferences(Dictionary<string, Conference> activeConferences, SynergyControlMeeting apiMeeting)
        {
            var matchingActiveConf = SearchCache.GetConferences().Result.Find(m => m.Id.Equals(apiMeeting.Id));
            if (matchingActiveConf != null)
            {
                activeConferences.TryAdd(apiMeeting.Id, matchingActiveConf);
            }

            return activeConferences;
        }

        /// <summary>
        /// With ids, each id is resolved and the list is sorted by StartTime; without ids, one
        /// cache page is fetched and meetings that have already ended are dropped. The page is
        /// filtered after fetching, so a page can hold fewer than pageSize entries.
        /// </summary>
        [HttpGet("GetScheduledConferences")]
        public async Task<List<ConferenceViewModel>> GetScheduledConferences(int pageIndex = 0, int pageSize = 10, List<string> id = null)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.view.upcomingmeetings");

            var results = new List<ConferenceViewModel>();
            var scheduledConferencesResults = new List<SynergyControlMeeting>();

            if (id != null && id.Any())
            {
                var meetings = new List<SynergyControlMeeting>();
                // The bulk fetch is only worth it for large id lists; at 100 ids or fewer,
                // meetings stays empty and every id is looked up singly.
                if (id.Count > 100)
                {
                    //get 1000 scheduled meetings so we dont have to query the DB for each of the confIds given
                    meetings = await ScheduledConferencesCache.GetScheduledMeetings();
                    scheduledConferencesResults.AddRange(meetings.Where(x => id.Contains(x.Id)));
                }

                //query the db (through the cache) to get any scheduled meetings that weren't in the 1000 results
                var leftOverConferenceIds = id.Where(x => !meetings.Any(y => y.Id == x));
                foreach (var leftOverConfId in leftOverConferenceIds)
                {
                    var meeting = await ScheduledConferencesCache.GetScheduledMeeting(leftOverConfId);
                    // Ids with no scheduled meeting are skipped silently rather than failing the
                    // request.
                    if (meeting != null)
                    {
                        scheduledConferencesResults.Add(meeting);
                    }
                }

                // Single lookups arrive in id order, so this sort is what puts the id-based result
                // in start-time order.
                scheduledConferencesResults.Sort((x, y) => x.StartTime.CompareTo(y.StartTime));
            }
            else
            {
                var meetings = await ScheduledConferencesCache.GetScheduledMeetings(pageIndex, pageSize);

                //get all confs with a valid endtime(hasnt finished yet)
                meetings = meetings.Where(x => x.EndTime >= DateTime.UtcNow).ToList();
                scheduledConferencesResults.AddRange(meetings);
            }

            foreach (var meeting in scheduledConferencesResults)
            {
                results.Add(CreateAndPopulateConfViewModelWithBridgeData(meeting));
            }

            // The cap is applied after every view model is built, so the full search cost is paid
            // even in demo mode.
            if (!LicenseChecker.IsLicenseValid())
            {
                return results.Take(totalConfsToShowInDemoMode).ToList();
            }

            return results;
        }

        /// <summary>
        /// Builds a CustomViewCriteria from the query values and fetches meetings in its date
        /// range. It collects active conferences matching those meetings and passes both to
        /// Helpers.ScheduledConferencesCustomViewFiltering before building view models.
        /// </summary>
        [HttpGet("GetFilteredScheduledConferences")]
        public async Task<List<ConferenceViewModel>> GetFilteredScheduledConferences(
            string meetingOwner,
            string meetingSubject,
            string fromDate,
            string toDate,
            string dialInUri,
            string meetingType,
            [FromQuery(Name = "invitees")] List<string> invitees,
            [FromQuery(Name = "participants")] List<string> participants,
            [FromQuery(Name = "rooms")] List<string> rooms,
            [FromQuery(Name = "warningtypes")] List<string> warningtypes)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.view.filteredupcomingmeetings");

            var customViewCriteria = new CustomViewCriteria(meetingSubject, meetingOwner, dialInUri, meetingType, invitees, participants, new List<string>(), rooms, fromDate, toDate, warningtypes);
            var results = new List<ConferenceViewModel>();
            var scheduledConferencesResults = new List<SynergyControlMeeting>();

            var result = await ScheduledConferencesCache.GetScheduledMeetings(customViewCriteria.MeetingTiming.FromDate, customViewCriteria.MeetingTiming.ToDate);
            scheduledConferencesResults.AddRange(result);

            //get all active conferences
            var activeConferences = new Dictionary<string, Conference>();
            // The dictionary of matching active conferences is passed to the filtering helper
            // along with the meetings.
            foreach(var meeting in scheduledConferencesResults)
            {
                activeConferences = GetMatchingActiveConferences(activeConferences, meeting);
            }

            scheduledConferencesResults = Helpers.Helpers.ScheduledConferencesCustomViewFiltering(scheduledConferencesResults, customViewCriteria, activeConferences);

            foreach (var meeting in scheduledConferencesResults)
            {
                results.Add(CreateAndPopulateConfViewModelWithBridgeData(meeting));
            }

            // This check comes before the IsStarted filter below, so in demo mode the two returned
            // entries may include started meetings.
            if (!LicenseChecker.IsLicenseValid())
            {
                return results.Take(totalConfsToShowInDemoMode).ToList();
            }

            // Only a licensed request drops meetings that have already started.
            results = results.Where(m => !m.IsStarted).ToList();

            return results;
        }


        /// <summary>
        /// The id arrives URL-escaped (it may contain '&amp;' or '/'), so it is unescaped before
        /// use. The booking status is requested before the null check, so that call is made even
        /// for an unknown id; a missing meeting yields 400.
        /// </summary>
        [HttpGet("{conferenceId}")]
        public async Task<IActionResult> GetDetails(string conferenceId)
        {
            //for some reason accessing ApplianceInternal scheduledConferenceController details does not know '&' and '/' - hence needs to be unescaped and sent back to component
            conferenceId = Uri.UnescapeDataString(conferenceId);
            var meeting = await ScheduledConferencesCache.GetScheduledMeeting(conferenceId);
            var getMeetingbookingResult = await CoreDBMeetingsBridgeClient.GetMeetingBookingStatus(conferenceId);

            if (meeting == null)
            {
                return BadRequest();
            }

            var viewModel = new ScheduledConferenceViewModel(meeting, getMeetingbookingResult);
            return Ok(viewModel);
        }

        /// <summary>
        /// Existence is checked with the unescaped id; a missing meeting throws instead of
        /// returning a status code.
        /// </summary>
        [HttpPost("{conferenceId}/InviteParticipants")]
        public async Task InviteParticipants(string conferenceId, string username, [FromBody] List<string> participants)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.inviteparticipants");
            var conferenceIdUnescaped = Uri.UnescapeDataString(conferenceId);

            var scheduledMeeting = await ScheduledConferencesCache.GetScheduledMeeting(conferenceIdUnescaped);
            if (scheduledMeeting == null)
            {
                throw new Exception("Scheduled meeting does not exists", (new Exception()));
            }

            await CoreDBMeetingsBridgeClient.ShareMeetingDetails(conferenceId, username, participants);
        }

        /// <summary>
        /// A null reply from the bridge is turned into an exception; otherwise the bridge response
        /// is returned as is.
        /// </summary>
        [HttpGet("{conferenceId}/GetMaxExtensionTime")]
        public async Task<ExtendMeetingResponse> GetMaxExtensionTime(string conferenceId)
        {
            var conferenceIdUnescaped = Uri.UnescapeDataString(conferenceId);
            var result = await CoreDBMeetingsBridgeClient.GetMeetingMaxExtensionTime(conferenceIdUnescaped);
            if (result == null)
            {
                throw new Exception("Error getting max extension time for the meeting!", (new Exception()));
            }
            return result;
        }

        /// <summary>
        /// minutes goes to the bridge unchanged, with no range check here; a null reply throws.
        /// </summary>
        [HttpPut("{conferenceId}/ExtendMeeting")]
        public async Task<ExtendMeetingResponse> ExtendMeeting(string conferenceId, int minutes)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.conference.extendmeeting");
            var conferenceIdUnescaped = Uri.UnescapeDataString(conferenceId);
            var result = await CoreDBMeetingsBridgeClient.ExtendMeeting(conferenceIdUnescaped,minutes);
            if (result == null)
            {
                throw new Exception("Error extending meeting!", (new Exception()));
            }
            return result;
        }
    }
}
