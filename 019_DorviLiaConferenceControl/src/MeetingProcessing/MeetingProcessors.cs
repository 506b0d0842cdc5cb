/*
 * Runs a chain of meeting processors over the live conferences, with each processor taking the
 * previous one's output. It also supplies the processor that ties conferences to scheduled
 * meetings held in a cache. When a match is found, the conference's id is replaced by the meeting
 * id, the original id is recorded in the cache, and Skype meetings take the meeting subject as
 * their name.
 */
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Models;
using System.Linq;

namespace DorviLia.ConferenceControl.MeetingProcessing
{
    public class MeetingProcessors
    {
        private IEnumerable<IMeetingProcessor> Processors { get; }

        public MeetingProcessors(IEnumerable<IMeetingProcessor> processors)
        {
            Processors = processors;
        }

        /// <summary>
        /// Performs all of the implemented meeting processors on the provided list of conferences.
        /// </summary>
        /// <param name="conferences"></param>
        /// <returns></returns>
        public async Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken)
        {
            // With no processors, the caller's own list instance is returned unchanged.
            if (Processors == null || !Processors.Any())
            {
                return conferences;
            }

            // A new list is passed on, but the Conference objects are shared, so processors that
            // change them change the caller's objects too.
            List<Conference> processedConferences = conferences.ToList();
            foreach (var processor in Processors) 
            {
                // Cancellation is checked between processors, so a processor already running
                // finishes its own checks.
                cancellationToken.ThrowIfCancellationRequested();

                List<Conference> toProcess = processedConferences;
                processedConferences = await processor.Process(toProcess, cancellationToken);
            }

            return processedConferences;
        }
    }
    public class ScheduledMeetingMatcher : IMeetingProcessor
    {
        private ScheduledConferencesCache ScheduledConferencesCache { get; }

        public ScheduledMeetingMatcher(ScheduledConferencesCache scheduledConferencesCache)
        {
            ScheduledConferencesCache = scheduledConferencesCache;
        }

        public async Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken)
        {
            if (conferences == null)
            {
                return new List<Conference>();
            }

            List<Conference> result = new List<Conference>();

            List<SynergyControlMeeting> scheduledMeetings = await ScheduledConferencesCache.GetScheduledMeetings();

            HashSet<string> matchedIds = new HashSet<string>();
            foreach (var conference in conferences)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The first matching scheduled meeting wins, and nothing stops the same meeting
                // from matching several conferences.
                var match = scheduledMeetings.FirstOrDefault(x => ScheduledConferencesCache.ConferenceMatchesWithScheduledMeeting(conference, x));

                if (match != null)
                {
                    // The original id is stored before being overwritten, so it can still be
                    // looked up from the meeting id.
                    ScheduledConferencesCache.StoreOriginalConferenceId(match.Id, conference.Id);
                    conference.Id = match.Id;
                    conference.ScheduledMeeting = match;
                    if (match.IsSkypeMeeting)
                    {
                        conference.Name = match.Subject;
                    }
                    matchedIds.Add(match.Id);
                }

                // Unmatched conferences are kept as they are, so the output has the same count and
                // order as the input.
                result.Add(conference);
            }

            return result;
        }
    }
}
