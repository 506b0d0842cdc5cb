/*
 * Holds the shared state of the active-calls search cache: conferences and participants keyed
 * case-insensitively, the keys seen in the last refresh, and a concurrent map of focused
 * conference keys.
 */
using System.Collections.Concurrent;
using Nito.AsyncEx;
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.Caching;

public class ActiveCallsSearchCache
{
        /// <summary>
        /// The dictionaries and hash sets below are not thread-safe on their own; this async
        /// reader-writer lock is the field provided to guard them.
        /// </summary>
        public readonly AsyncReaderWriterLock CacheLock = new();

        public readonly Dictionary<string, Conference> Conferences = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Participant> Participants = new(StringComparer.OrdinalIgnoreCase);

        public readonly HashSet<string> ConferenceKeysLastRefresh = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> ParticipantIdsLastRefresh = new(StringComparer.OrdinalIgnoreCase);

        public readonly ConcurrentDictionary<string, bool> FocusedConferenceKeys = new();
}
