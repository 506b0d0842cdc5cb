/*
 * Adds a conference for each scheduled meeting that is currently in its time window but is not yet
 * attached to any conference in the list. A meeting qualifies once its start has passed and until
 * PostponeRemovingMeetingFromList minutes after its end. The added conference uses the meeting id
 * as both Id and Key, the subject as its name, and the time since start as its duration.
 */
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Config;
using System.Linq;

namespace DorviLia.ConferenceControl.MeetingProcessing
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    public class TimeBasedScheduledMeetingStarter : IMeetingProcessor
    {
        private ScheduledConferencesCache ScheduledConferencesCache { get; }

        private ILogger<TimeBasedScheduledMeetingStarter> Logger { get; }

        private Config Config;
        public TimeBasedScheduledMeetingStarter(ScheduledConferencesCache scheduledConferencesCache, ILogger<TimeBasedScheduledMeetingStarter> logger, Config config)
        {
            ScheduledConferencesCache = scheduledConferencesCache;
            Logger = logger;
            Config = config;
        }

        public async Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken)
        {
            List<SynergyControlMeeting> scheduledMeetings = await ScheduledConferencesCache.GetScheduledMeetings();

            // Ids of scheduled meetings already attached to an input conference, so the same
            // meeting is not added a second time.
            HashSet<string> matchedScheduledMeetingIds = conferences
                .Where(x => x.IsScheduledMeeting)
                .Select(x => x.ScheduledMeeting.Id)
                .ToHashSet();

            // The query is lazy, so UtcNow is read per meeting during the loop. With a postpone of
            // 15 minutes, a meeting ending at 10:00 UTC stays eligible until 10:15.
            IEnumerable<SynergyControlMeeting> selectedMeetings = scheduledMeetings
              .Where(x => !matchedScheduledMeetingIds.Contains(x.Id) && DateTime.UtcNow > x.StartTime && DateTime.UtcNow.AddMinutes(-Config.PostponeRemovingMeetingFromList) < x.EndTime);
            

            if (selectedMeetings != null)
            {
                foreach (var meeting in selectedMeetings)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    Conference conference = new Conference();
                    conference.Id = meeting.Id;
                    conference.Key = meeting.Id;
                    conference.Name = meeting.Subject;
                    conference.Start = meeting.StartTime;
                    // For a meeting started at 09:30:00, a run at 09:45:30 gives 930 seconds.
                    conference.DurationSeconds = (int)(DateTime.UtcNow - meeting.StartTime).TotalSeconds;
                    conference.ScheduledMeeting = meeting;

                    // The caller's list is extended in place and the same instance is returned.
                    conferences.Add(conference);
                }
            }


            return conferences;
        }
    }
}
