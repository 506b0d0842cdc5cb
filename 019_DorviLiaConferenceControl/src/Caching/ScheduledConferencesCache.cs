using LazyCache;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace DorviLia.ConferenceControl.Caching
{
    //This class provides methods for the API controller to get schedules meetings from an exteral resource synergyConrol.
    //It stores them in cache memory for a configured amount of time.
    public class ScheduledConferencesCache
    {
        private readonly ILogger<ScheduledConferencesCache> _logger;

        private IAppCache MemoryCache { get; }
        private IConfiguration Configuration { get; }
        private ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> CoreDBMeetingsBridgeFactory { get; }
        public ICoreMeetingsBridgeClient<CoreMeetingsBridgeClient> CoreDBMeetingsBridgeClient { get; private set; }
        private CoreMeetingRepository Coremeetingrepository { get; }
        private Engine Matchingengine { get; }
        private DorviLia.ConferenceControl.Models.Config.Config Config { get; }

        // Cache duration in seconds
        public int CacheDurationSeconds { get; set; } = 10;

        // Scheduled conferences cache properties
        private int MatchCallsBeforeScheduledConferenceStartMinutes { get; } = 15;

        public ScheduledConferencesCache(IAppCache memoryCache, 
                                  DorviLia.ConferenceControl.Models.Config.Config config,
                                  ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient> coreDBMeetingsBridgeFactory,
                                  IConfiguration configuration,
                                  CoreMeetingRepository coremeetingrepository,
                                  Engine engine,
                                  ILogger<ScheduledConferencesCache> logger)
        {
            this.MemoryCache = memoryCache;
            this.CoreDBMeetingsBridgeFactory = coreDBMeetingsBridgeFactory;
            this.Configuration = configuration;
            this.Config = config;
            // The client is built once here from CoreDBsettings. A changed server address or set
            // of credentials only takes effect when a new instance of this class is created.
            this.CoreDBMeetingsBridgeClient = this.CoreDBMeetingsBridgeFactory.CreateClient(Config.CoreDBsettings.ServerAddress, Config.CoreDBsettings.AdminUsername, Config.CoreDBsettings.AdminPassword);
            this.Coremeetingrepository = coremeetingrepository;
            this.Matchingengine = engine;
            this._logger = logger;
        }

        public async Task<List<SynergyControlMeeting>> GetScheduledMeetings()
        {
            // All callers share one cached list until it expires after CacheDurationSeconds (10 by
            // default). The one-day-back to one-day-ahead window is fixed when the entry is built,
            // so the window can lag by up to that duration.
            var result = await this.MemoryCache.GetOrAddAsync("scheduledconferences", async () =>
            {
                // Page 0 with size 100000 fetches everything in one page. Meetings beyond the
                // first 100000 in the two-day window are not returned.
                SynergyControlMeetingResponse response = await this.CoreDBMeetingsBridgeClient.GetMeetings(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), 0, 100000);

                // Callers get meetings in ascending StartTime order. List.Sort is not stable, so
                // meetings with equal StartTime have no fixed order between them.
                response.meetings.Sort((x, y) => { return x.StartTime.CompareTo(y.StartTime); });

                // Set Core-data (type etc)
                this.UpdateWithDataFromTelvaro(response.meetings);

                return response.meetings;
            }, DateTimeOffset.UtcNow.AddSeconds(CacheDurationSeconds));

            return result;
        }

        public async Task<List<SynergyControlMeeting>> GetScheduledMeetings(int pageIndex, int pageSize)
        {
            // Each page is cached under its own key. This overload neither sorts nor adds core
            // data, so Coremeetingdata is not set here.
            var result = await this.MemoryCache.GetOrAddAsync($"scheduledconferences_paged_{pageIndex}_{pageSize}", async () =>
            {
                // Runs from now (UTC) with no upper bound.
                SynergyControlMeetingResponse response = await this.CoreDBMeetingsBridgeClient.GetMeetings(DateTime.UtcNow, DateTime.MaxValue, pageIndex, pageSize);
                return response.meetings;
            }, DateTimeOffset.UtcNow.AddSeconds(CacheDurationSeconds));

            return result;
        }

        //This method tries to find the core-meeting that matches eacj meeting coming from synergyControl.
        //It then adds the core-meeting identifier and core-meeting type to the internal (not from synergycontrol)
        //object called CoremeetingsData
        private void UpdateWithDataFromTelvaro(List<SynergyControlMeeting> controlmeetings)
        {
            // If either dependency is missing, the meetings are returned without core data instead
            // of failing.
            if (Coremeetingrepository == null || Matchingengine == null)
            {
                return;
            }

            //Add Coremeetingdata that matches control-joins
            DateTimeOffset? searchRangeStart = null;    // For better error reporting - see the "catch" section
            DateTimeOffset? searchRangeEnd = null;      // For better error reporting - see the "catch" section
            List<CoreMeeting> coreMeetings = null;      // For better error reporting - see the "catch" section
            CoreMeeting currentMatchingCoreMeeting = null;  // For better error reporting see the "catch" section

            // Exceptions are logged and not rethrown. Meetings handled before the failure keep
            // their core data, the rest get none, and the caller still receives the list.
            try
            {
                if (controlmeetings != null && controlmeetings.Count() > 0)
                {
                    //We only load from telvaro, for optimization reasons,
                    //a window around the time that synergyControl gave us for the meeting-range that we are interested in.
                    searchRangeStart = controlmeetings.Select(m => m.StartTime).Min();
                    // The window spans only start times. For example, meetings starting 09:00,
                    // 11:30 and 14:00 load core meetings for 09:00 to 14:00.
                    searchRangeEnd = controlmeetings.Select(m => m.StartTime).Max();

                    coreMeetings = Coremeetingrepository.GetMeetings(searchRangeStart.Value, searchRangeEnd.Value);

                    foreach (SynergyControlMeeting controlMeeting in controlmeetings)
                    {
                        //Find the coremeeting (if found) that has an Identifier that has the same value (and type) as the ID from synergycontrol meeting:
                        currentMatchingCoreMeeting = coreMeetings.SelectMany(c => c.ExternalMeetingidentifiers, (c, i) => new { c, i }).Where(a => a.i.ExternalMeetingSource == "JoinScheduledMeetingId" && a.i.ExternalMeetingIdentifier == controlMeeting.Id).Select(a => a.c).FirstOrDefault();
                        // A core meeting outside the loaded window is still found by a direct
                        // lookup. This costs one extra repository call for each meeting not
                        // matched above.
                        if (currentMatchingCoreMeeting == null)
                        {
                            //Try again - this time directly by the ID:
                            currentMatchingCoreMeeting = Coremeetingrepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", controlMeeting.Id);
                        }
                        if (currentMatchingCoreMeeting != null)
                        {
                            // This replaces any earlier Coremeetingdata with a fresh object
                            // holding only the type. Link and dial-in fields are filled only when
                            // a main entry point exists.
                            controlMeeting.Coremeetingdata = new SynergyControlMeeting.CoremeetingtypeData()
                            {
                                Coremeetingtype = currentMatchingCoreMeeting.BasicMeetingType,
                            };

                            MeetingEntrypoint mainentrypoint = Matchingengine.Get_main_entrypoint(currentMatchingCoreMeeting);
                            if (mainentrypoint != null)
                            {
                                controlMeeting.Coremeetingdata.URI = mainentrypoint.VideoConferenceUri;
                                controlMeeting.Coremeetingdata.URL = mainentrypoint.MeetingUrl;
                                controlMeeting.Coremeetingdata.VideoConferenceId = mainentrypoint.VideoConferenceId;
                                controlMeeting.Coremeetingdata.VideoConferencePassword = mainentrypoint.VideoConferencePassword;

                                //backup-update the side-loaded DialinURI (URI) with the URI from TelvaRo:
                                if (!string.IsNullOrWhiteSpace(mainentrypoint.VideoConferenceUri))
                                {
                                    // A blank core URI leaves the DialinURI from the booking
                                    // source untouched.
                                    controlMeeting.DialinURI = mainentrypoint.VideoConferenceUri;
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Logging with extra meta:
                ex.AddData_withUniqueKey("Number of join/control-meetings", controlmeetings?.Count());
                ex.AddData_withUniqueKey("searchRangeStart", !searchRangeStart.HasValue ? "NULL" : searchRangeStart.ToString());
                ex.AddData_withUniqueKey("searchRangeEnd", !searchRangeEnd.HasValue ? "NULL" : searchRangeEnd.ToString());
                ex.AddData_withUniqueKey("Number of core-meetings", coreMeetings?.Count());
                // This variable is reassigned on each pass. If the failure happens inside the
                // lookup, it can still hold the previous meeting's match.
                ex.AddData_withUniqueKey("The coreMeeting's AutoId", currentMatchingCoreMeeting == null || currentMatchingCoreMeeting.AutoId == null ? "NULL" : currentMatchingCoreMeeting.AutoId.ToString());
                // When no core meeting is current, the null-conditional makes this comparison
                // false and the block is skipped.
                if (currentMatchingCoreMeeting?.ExternalMeetingidentifiers.Count > 0)
                {
                    string currentCoreMeetingJoinId = currentMatchingCoreMeeting.ExternalMeetingidentifiers.Where(id => id.ExternalMeetingSource == "JoinScheduledMeetingId")
                                                                                    .Select(id => id.ExternalMeetingIdentifier)
                                                                                    .FirstOrDefault();
                    ex.AddData_withUniqueKey("The coreMeeting's JoinId", currentCoreMeetingJoinId != null ? currentCoreMeetingJoinId : "NULL");
                }
                _logger.JalviviaError(ex, "Crashed when trying to add core/basic-meetingtype++ from telvaro to a collection of meetingdata from Join.");
            }

        }

        public async Task<List<SynergyControlMeeting>> GetScheduledMeetings(DateTime fromDate, DateTime toDate)
        {
            // The dates are formatted with their default string form, which stops at seconds. Two
            // windows that differ by less than a second therefore share one entry. Unlike the
            // unpaged overload, this list is not sorted.
            var result = await this.MemoryCache.GetOrAddAsync($"scheduledconferences_paged_by_time_window{fromDate}_{toDate}", async () =>
            {

                SynergyControlMeetingResponse response = await this.CoreDBMeetingsBridgeClient.GetMeetings(fromDate, toDate, 0, 100000);

                //Add Coremeetingdata that matches control-joins
                this.UpdateWithDataFromTelvaro(response.meetings);

                return response.meetings;
            }, DateTimeOffset.UtcNow.AddSeconds(CacheDurationSeconds));

            return result;
        }



        public async Task<SynergyControlMeeting> GetScheduledMeeting(string conferenceId)
        {
            var result = await this.MemoryCache.GetOrAddAsync($"scheduledconference_{conferenceId}", async () =>
            {
                SynergyControlMeetingResponse response = await this.CoreDBMeetingsBridgeClient.GetMeeting(conferenceId);
                //Add Coremeetingdata that matches control-joins
                this.UpdateWithDataFromTelvaro(response.meetings);

                // Only the first meeting of the response is used. An empty response gives null.
                return response.meetings.FirstOrDefault();
            }, DateTimeOffset.UtcNow.AddSeconds(CacheDurationSeconds));

            return result;
        }

        /// <summary>
        /// Checks run in this order: both arguments present, time window, VMR name, and then the
        /// dial-in URI on participants.
        /// </summary>
        public bool ConferenceMatchesWithScheduledMeeting(Conference conference, SynergyControlMeeting meeting)
        {
            if (conference == null || meeting == null)
            {
                return false;
            }

            if (!ConferenceOverlapsWithScheduledMeeting(conference.DurationSeconds, meeting))
            {
                return false;
            }

            // A matching VMR name is enough on its own, and the dial-in URI is not checked.
            if (!String.IsNullOrEmpty(meeting.VMRName) && meeting.VMRName == conference.Name)
            {
                //The vmr name matches. If the call is registered on the external access, then this is a match
                return true;
            }

            // Teams URIs are passed through PurifyTeamsDialInUri before comparing. Other types use
            // DialinURI as is. All comparisons below are exact string equality.
            string meetingDialInUri = (ConnectMeetingTypeIdentifier.IsTeamsMeeting(meeting.MeetingType)) ? Helpers.Helpers.PurifyTeamsDialInUri(meeting.DialinURI) : meeting.DialinURI;

            if (String.IsNullOrEmpty(meetingDialInUri))
            {
                //no dialin uri in scheduled meeting, can't match
                return false;
            }

            //call (and merged calls) have participants. We check if their destination addresses match the dialinURI of the scheduled conference
            if (conference.Participants.Any(part => part.DestinationAddress == meetingDialInUri) || conference.MergedConferences.Any(conf => conf.Participants.Any(part => part.DestinationAddress == meetingDialInUri)) ||
                 (conference.McuName.Equals("Pexip") && conference.Participants.Any(part => part.Direction == "outgoing" && part.SourceAddress == meetingDialInUri)) ||
                conference.MergedConferences.Any(conf => conf.McuName == "Pexip" && conf.Participants.Any(part => part.Direction == "outgoing" && part.SourceAddress == meetingDialInUri)))
            {
                // Pexip conferences, including merged ones, also match when an outgoing
                // participant's SourceAddress equals the URI. Other MCUs match only on
                // DestinationAddress.
                return true;
            }

            return false;
        }


        /// <summary>
        /// The window runs from MatchCallsBeforeScheduledConferenceStartMinutes (15) before
        /// StartTime through EndTime, measured against the current UTC time. For example, a
        /// 10:00–11:00 meeting accepts calls from 09:45 until 11:00.
        /// </summary>
        private bool ConferenceOverlapsWithScheduledMeeting(int conferenceDurationSeconds, SynergyControlMeeting meeting)
        {
            //The meeting must not have ended
            if (DateTime.UtcNow > meeting.EndTime)
            {
                return false;
            }

            return DateTime.UtcNow >= meeting.StartTime.AddMinutes(-1 * MatchCallsBeforeScheduledConferenceStartMinutes);
        }

        /// <summary>
        /// Results are not cached, so every call goes to the bridge. VMR data is included only when
        /// searchConferences is true.
        /// </summary>
        public async Task<List<SynergyControlMeeting>> Search(string searchTerm, bool searchConferences, DateTime start, DateTime end, int pageIndex, int pageSize)
        {
            bool IncludeConfData = true;
            bool IncludeTemplateConfData = true;
            bool IncludeVMRData = searchConferences;

            SynergyControlMeetingResponse response = await this.CoreDBMeetingsBridgeClient.SearchMeetings(searchTerm, start, end, pageIndex, pageSize, IncludeConfData, IncludeTemplateConfData, IncludeVMRData);

            //Add Coremeetingdata that matches control-joins
            if (response != null && response.meetings != null)
            {
                this.UpdateWithDataFromTelvaro(response?.meetings);
                return response.meetings;
            }
            else
            {
                // A missing response or meeting list gives an empty list, never null.
                return new List<SynergyControlMeeting>();
            }
        }

        //We need to store the mapping between the scheduledConferenceId, which is an id for the meeting that was scheduled in synergyControl
        //and the original conferenceId the first time the scheduled conference was seen (before merges happend). This is so that a call 
        //that for example is conf that is scheduled at dev_test2_1 but then when the call that is supposed to attend the scheduled conference is added,
        //two simultaneous calls to register new calls with differnet source ip is made - a second registration arrives and creates a new conference data object
        //and tries to match the conferece to the scheduled conference. Obviously it can't because it doesn't know that the meeting is supposed to be matched anymore
        //and creates a new conferenceControl object from that call with a different Id ( dev_test2_2). We store the scheduledconferenceting mapping until the scheduled conference ends
        //and return the scheduled conference id as the ID for new conferences that match the scheduled conference.
        public void StoreOriginalConferenceId(string scheduledConferenceId, string originalConferenceId)
        {
            // A scheduled id that maps to itself is rejected.
            if (scheduledConferenceId == originalConferenceId)
            {
                throw new ArgumentException("scheduledConferenceId and originalConferenceId are equal");
            }

            // The mapping lasts a fixed 10 minutes, regardless of the meeting's end time or
            // CacheDurationSeconds.
            this.MemoryCache.Add($"scheduledconferenceid_{scheduledConferenceId}", originalConferenceId, TimeSpan.FromMinutes(10));

        }

        public string GetOriginalConferenceId(string scheduledConferenceId)
        {
            // Returns null when nothing was stored for this id or the 10 minutes have passed.
            return this.MemoryCache.Get<string>($"scheduledconferenceid_{scheduledConferenceId}");
        }

    }
}
