/*
 * Serves one admin-only search endpoint that merges matches from active conferences and from
 * scheduled meetings into a single list of ConferenceViewModel. A scheduled meeting is left out if
 * an active result already carries it. It is shown from its active conference if one exists, or
 * from the meeting alone otherwise. The merged list is sorted by start, paged, and cut to two
 * entries when the license is not valid.
 */
using Microsoft.AspNetCore.Mvc;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.Extensions;
using DorviLia.ConferenceControl.Filters;
using DorviLia.ConferenceControl.Licensing;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Appliance.Core.Library.UsageReport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;

namespace DorviLia.ConferenceControl.Controllers
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    [Route("api/Search"), Produces("application/json"), ErrorOnExceptionFilter, AdminAuthorize]
    public class SearchController : Controller
    {

        private LicenseChecker LicenseChecker;
        private Config Config;
        /// <summary>
        /// Result cap applied when the license is not valid.
        /// </summary>
        private readonly int totalConfsToShowInDemoMode = 2;
        private readonly UsageTracker _usageTracker;

        public Caching.Cache Cache { get; }
        public ActiveCallsSearchCacheWrapper SearchCache { get; }
        public ScheduledConferencesCache ScheduledConferencesCache { get; }

        public SearchController(Caching.Cache cache, ActiveCallsSearchCacheWrapper searchCache, ScheduledConferencesCache scheduledConferencesCache, LicenseChecker licenseChecker, Config config, UsageTracker usageTracker)
        {
            Cache = cache;
            SearchCache = searchCache;
            ScheduledConferencesCache = scheduledConferencesCache;
            LicenseChecker = licenseChecker;
            Config = config;
            _usageTracker = usageTracker;
        }

        [HttpGet]
        public async Task<IActionResult> Search(SearchParameters parameters)
        {
            _usageTracker.UpdateCounterAndTimestamp("control.action.search");

            // A null term becomes empty so both caches receive a string.
            if (parameters.SearchTerm == null)
            {
                parameters.SearchTerm = "";
            }

            // Requesting neither kind would always give an empty list, so it is rejected with 400
            // instead.
            if(parameters.ActiveConferences == false && parameters.ScheduledConferences == false)
            {
                return BadRequest(new ValidationResultModel("At least one of ActiveConferences or ScheduledConferences must be true"));
            }

            List<ConferenceViewModel> results = new List<ConferenceViewModel>();
            var activeConferencesResults = new List<Conference>();

            if (parameters.ActiveConferences)
            {
                // An empty domain list is passed as null; GetPrivacyFilterDomains is called twice
                // when domains exist.
                var privacyFilter = Config.GetPrivacyFilterDomains().Count > 0 ? Config.GetPrivacyFilterDomains() : null;
                var searchResults = await SearchCache.Search(parameters.SearchTerm, parameters.ActiveConferences, parameters.Start, parameters.End, privacyFilter);
                foreach (var searchResult in searchResults)
                {
                    activeConferencesResults.Add(searchResult);
                }
                //not using searchResults directly as it is sorted differently to how we want it

                foreach (var conference in activeConferencesResults)
                {
                    var m = new ConferenceViewModel(conference, conference.ScheduledMeeting);
                    results.Add(m);
                }
            }

            //if it's getting both active and scheduled, we'll need to do a comparison to not get any duplicate confs
            if (parameters.ScheduledConferences)
            {
                int pageIndex = parameters.PageIndex;
                int pageSize = parameters.PageSize;

                // The cache search is paged with the same PageIndex and PageSize that page the
                // merged list again below. For example, with PageIndex 1 and PageSize 10, at most
                // 10 meetings come back here, and then the merged list skips 10.
                var meetings = await ScheduledConferencesCache.Search(parameters.SearchTerm, parameters.ScheduledConferences, parameters.Start, parameters.End, pageIndex, pageSize);
                // The full active-conference list is fetched to spot scheduled meetings already
                // running, even ones the active search above did not match.
                var activeConferences = await SearchCache.GetConferences();

                foreach (var meeting in meetings)
                {
                    bool meetingAlreadyInResults = false;
                    //check if the results already contain the meeting
                    foreach (var result in activeConferencesResults)
                    {
                        // The null-conditional yields null for active conferences with no
                        // scheduled meeting, so they never match.
                        if (result.ScheduledMeeting?.Id == meeting.Id)
                        {
                            meetingAlreadyInResults = true;
                            break;
                        }
                    }

                    if (!meetingAlreadyInResults)
                    {
                        //not in the results, check if it's an active active conference;
                        foreach (var activeConference in activeConferences)
                        {
                            if (activeConference.ScheduledMeeting?.Id == meeting.Id)
                            {
                                meetingAlreadyInResults = true;
                                // This path builds the view model from the active conference
                                // alone, unlike the active-results loop above, which also passes
                                // its ScheduledMeeting.
                                var vm = new ConferenceViewModel(activeConference);
                                results.Add(vm);
                                break;
                            }
                        }

                        //still not matching
                        if (!meetingAlreadyInResults)
                        {
                            results.Add(new ConferenceViewModel(meeting, Cache.NodeOverride));
                        }
                    }
                }
            }

            // Sorts ascending by Start across both sources.
            results.Sort((x,y)=>x.Start.CompareTo(y.Start));
            // Example: PageIndex 2 and PageSize 10 skip 20 entries and take 10; a PageSize of 0
            // gives an empty list.
            results = results.Skip(parameters.PageIndex * parameters.PageSize).Take(parameters.PageSize).ToList();

            if (!LicenseChecker.IsLicenseValid())
            {
                return Ok(results.Take(totalConfsToShowInDemoMode).ToList());
            }

            return Ok(results);
        }
    }
}
