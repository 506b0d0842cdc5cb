/*
 * Maps outside conference keys and participant ids, compared case-insensitively, to generated GUID
 * ids, so that keys seen together share one id. Each group also keeps a reverse map from the
 * generated id to every key that was given with it. A single lock guards all four dictionaries,
 * and each public method does its whole read or update while holding it.
 * RemoveOriginalConferenceKey takes a generated id and removes both directions of that conference
 * group.
 */
using DorviLia.Core.Library.Log.ModernLog;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.ConferenceControl.Caching;

public class GeneratedIdCache
{
    private object CacheLock { get; } = new object();

    private Dictionary<string, string> GeneratedConferenceIds { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> GeneratedParticipantIds { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, HashSet<string>> OriginalConferenceKeys { get; } = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, HashSet<string>> OriginalParticipantIds { get; } = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    private readonly ILogger<GeneratedIdCache> _logger;


    public GeneratedIdCache(ILogger<GeneratedIdCache> logger)
    {
        _logger = logger;
    }


    // Get generated id
    public string? GetGeneratedConferenceId(string conferenceKey)
    {
        lock (CacheLock)
        {
            if (GeneratedConferenceIds.TryGetValue(conferenceKey, out var generatedId))
            {
                return generatedId;
            }
        }

        return null;
    }

    // Get or create generated id

    public string GetGeneratedConferenceId(List<string> conferenceKeys)
    {
        // Example: with A mapped to g1, a call with [A, C] finds only g1, maps C to g1 as well,
        // and returns g1 with the reverse set {A, C}. If the list is empty, a new GUID is returned
        // and stored with an empty reverse set.
        lock (CacheLock)
        {
            var foundIds = new HashSet<string>();
            string? generatedId;
            foreach (var key in conferenceKeys)
            {
                if (GeneratedConferenceIds.TryGetValue(key, out generatedId))
                {
                    foundIds.Add(generatedId);
                }
            }

            // When the keys already point at different ids, a fresh GUID is made and all the given
            // keys are moved to it. Example: A to g1 and B to g2 gives A and B to g3. The older
            // reverse sets are left as they are, so g1 still lists A.
            if (foundIds.Count > 1)
            {
                _logger.JalviviaWarning($"Conflicting conference ids {string.Join(", ", foundIds)} for conferences {string.Join(", ", conferenceKeys)}");
            }

            // If not found, create new one
            if (foundIds.Count == 1)
            {
                generatedId = foundIds.First();
            }
            else
            {
                generatedId = Guid.NewGuid().ToString();
            }

            foreach (var key in conferenceKeys)
            {
                GeneratedConferenceIds[key] = generatedId;
            }

            if (OriginalConferenceKeys.TryGetValue(generatedId, out var originalIds))
            {
                conferenceKeys.ToList().ForEach(x => originalIds.Add(x));
            }
            else
            {
                OriginalConferenceKeys[generatedId] = new HashSet<string>(conferenceKeys, StringComparer.OrdinalIgnoreCase);
            }


            return generatedId;
        }
    }

    public string GetGeneratedParticipantId(IEnumerable<string> participantIds)
    {
        // participantIds is enumerated up to four times, so it must give the same items on each
        // pass.
        lock (CacheLock)
        {
            var foundIds = new HashSet<string>();
            string? generatedId;
            foreach (var id in participantIds)
            {
                if (GeneratedParticipantIds.TryGetValue(id, out generatedId))
                {
                    foundIds.Add(generatedId);
                }
            }

            if (foundIds.Count > 1)
            {
                _logger.JalviviaWarning($"Conflicting participant ids {string.Join(", ", foundIds)} for participants {string.Join(", ", participantIds)}");
            }

            // If not found, create new one
            if (foundIds.Count == 1)
            {
                generatedId = foundIds.First();
            }
            else
            {
                generatedId = Guid.NewGuid().ToString();
            }

            foreach (var id in participantIds)
            {
                GeneratedParticipantIds[id] = generatedId;
            }

            if (OriginalParticipantIds.TryGetValue(generatedId, out var originalIds))
            {
                participantIds.ToList().ForEach(x => originalIds.Add(x));
            }
            else
            {
                OriginalParticipantIds[generatedId] = new HashSet<string>(participantIds, StringComparer.OrdinalIgnoreCase);
            }

            return generatedId;
        }
    }

    /// <summary>
    /// The argument is looked up as a generated id. The method returns a copy of its original ids,
    /// or an empty list if that id is unknown.
    /// </summary>
    public List<string> GetOriginalParticipantIds(string participantId)
    {
        lock (CacheLock)
        {
            if (OriginalParticipantIds.TryGetValue(participantId, out var originalIds))
            {
                return originalIds.ToList();
            }

            return new List<string>();
        }
    }

    /// <summary>
    /// Like the participant lookup, this expects a generated conference id and returns a copied
    /// list, or an empty one.
    /// </summary>
    public List<string> GetOriginalConferenceKeys(string conferenceKey)
    {
        lock (CacheLock)
        {
            if (OriginalConferenceKeys.TryGetValue(conferenceKey, out var originalIds))
            {
                return originalIds.ToList();
            }

            return new List<string>();
        }
    }

    /// <summary>
    /// Removes the forward mapping of every key in the group, even a key that a later conflicting
    /// call has already moved to another id.
    /// </summary>
    public void RemoveOriginalConferenceKey(string conferenceKey)
    {
        lock (CacheLock)
        {
            if (OriginalConferenceKeys.TryGetValue(conferenceKey, out var conferenceKeys))
            {
                foreach (var key in conferenceKeys)
                {
                    if (GeneratedConferenceIds.ContainsKey(key))
                    {
                        GeneratedConferenceIds.Remove(key);
                    }
                }

                OriginalConferenceKeys.Remove(conferenceKey);
            }
        }
    }
}
