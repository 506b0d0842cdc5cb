/*
 * Collapses participants in each conference that share a participant key into a single merged
 * participant and leaves keyless participants as they are. The merged entry is a clone of the
 * group's first member, with the earliest start, the longest duration and a shortened address. Its
 * id comes from a cache keyed by participant key, held for ten minutes with a reverse entry from
 * id to key, so a key keeps the same id across calls.
 */
using LazyCache;
using DorviLia.ConferenceControl.Models;
using DorviLia.Core.Library.Log.ModernLog;
using System.Linq;

namespace DorviLia.ConferenceControl.MeetingProcessing
{
    public class SkypeGruuChannelsMerger : IMeetingProcessor
    {
        private readonly ILogger<SkypeGruuChannelsMerger> _logger;
        private IAppCache MemoryCache { get; }

        public SkypeGruuChannelsMerger(IAppCache memoryCache, ILogger<SkypeGruuChannelsMerger> logger)
        {
            MemoryCache = memoryCache;
            _logger = logger;
        }
        public Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken)
        {
            foreach (var conference in conferences)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The snapshot is taken before Clear because the list is rebuilt in place.
                var copy = conference.Participants.ToList();
                conference.Participants.Clear();
                // Keyed participants come first, in order of first appearance of each key, and
                // keyless ones are appended after them, so the original order can change.
                conference.Participants.AddRange(copy
                    .Where(x => !string.IsNullOrEmpty(x.ParticipantKey))
                    .GroupBy(x => x.ParticipantKey)
                    .Select(x => MergeParticipants(x.ToList())));

                // Add participants without Participant keys as is 
                conference.Participants.AddRange(copy.Where(x => string.IsNullOrEmpty(x.ParticipantKey)));
            }

            return Task.FromResult(conferences);
        }

        private Participant MergeParticipants(List<Participant> participants)
        {
            // A lone participant is returned as is and keeps its own id and address.
            if (participants.Count == 1)
            {
                return participants[0];
            }

            _logger.JalviviaDebug("Merging participants " + string.Join(", ", participants.Select(x => x.Address)));

            Participant copy = participants[0].Clone();
            copy.Id = GetParticipantIdForParticipantKey(copy.ParticipantKey);
            copy.Start = participants.Min(x => x.Start);
            // For members starting at 10:00 and 10:02 with durations of 60 and 300 seconds, the
            // result starts at 10:00 and lasts 300 seconds.
            copy.DurationSeconds = participants.Max(x => x.DurationSeconds);

            if (copy.Address?.Contains(";gruu") ?? false)
            {
                // Cuts at the first semicolon, so "sip:user@host;gruu" becomes "sip:user@host".
                copy.Address = copy.Address.Remove(copy.Address.IndexOf(';'));
            }

            // The originals are kept on the merged participant so their details are not lost.
            copy.MergedParticipants.AddRange(participants);
            return copy;
        }

        public string GetParticipantIdForParticipantKey(string participantKey)
        {
            // For each client fingerprint (participant key), store his id, so that it doesn't change
            // between API calls

            string cacheKey = "participantidforkey_" + participantKey;
            // The factory runs only when no id is cached for the key, so the reverse entry is
            // written only alongside a newly created id. Both entries last ten minutes.
            string participantId = MemoryCache.GetOrAdd(cacheKey, () =>
            {
                string newId = Guid.NewGuid().ToString();
                MemoryCache.Add($"participantkeyforid_{newId}", participantKey, TimeSpan.FromMinutes(10));

                return newId;
            },TimeSpan.FromMinutes(10));

            _ = GetParticipantKeyForParticipantId(participantId);
            return participantId;
        }

        public string GetParticipantKeyForParticipantId(string participantId)
        {
            // Reads the reverse entry written when the id was created, which gives the participant
            // key behind a merged participant's id.
            return MemoryCache.Get<string>($"participantkeyforid_{participantId}");
        }
    }
}
