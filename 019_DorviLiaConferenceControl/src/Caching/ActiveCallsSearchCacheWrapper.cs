/*
 * Keeps a shared search cache of active conferences and participants in step with every bridge in
 * Cache.Bridges, and answers searches and lookups from it under an async reader/writer lock.
 * RefreshAllConferences starts overview requests on all bridges at once. It loads details only for
 * conferences and participants not seen on the previous run, or for participants of focused
 * conferences, and joins participants into their conferences. It then runs them through
 * MeetingProcessors and diffs the result against the cache, applying removals, additions and
 * updates under the writer lock. Reading a conference's participants marks that conference as
 * focused, and the next refresh reloads those participants and then clears the mark.
 */
using Microsoft.Extensions.Logging;
using DorviLia.ConferenceControl.Extensions;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.MeetingProcessing;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Bridge;
using DorviLia.Core.Library.Log.ModernLog;
using System.Diagnostics;

namespace DorviLia.ConferenceControl.Caching
{
    /// <summary>
    /// Holds no conference data of its own; all state lives in the injected ActiveCallsSearchCache,
    /// so any instances given the same object share conferences, participants and focus marks.
    /// </summary>
    public class ActiveCallsSearchCacheWrapper
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Conferences are keyed by conference Key and Participants by participant Id.
        /// FocusedConferenceKeys, ConferenceKeysLastRefresh, ParticipantIdsLastRefresh and
        /// CacheLock sit on the same object.
        /// </summary>
        private readonly ActiveCallsSearchCache _cacheData;

        private Cache Cache { get; }
        private MeetingProcessors MeetingProcessors { get; }
        /// <summary>
        /// Maps a participant's bridge-side ConferenceKey to the key the cached conference is
        /// stored under; when it returns null the raw key is used as is.
        /// </summary>
        private GeneratedIdCache GeneratedIdCache { get; }

        public ActiveCallsSearchCacheWrapper(
            Cache cache,
            MeetingProcessors meetingProcessors,
            GeneratedIdCache generatedIdCache,
            ActiveCallsSearchCache cacheData,
            ILogger<ActiveCallsSearchCacheWrapper> logger)
        {
            Cache = cache;
            MeetingProcessors = meetingProcessors;
            GeneratedIdCache = generatedIdCache;
            _cacheData = cacheData;
            _logger = logger;
        }

        /// <summary>
        /// Only the two item dictionaries are emptied. The last-refresh sets and focus marks stay,
        /// so the next refresh re-adds every item but requests details only for items unseen on the
        /// previous run, plus focused participants.
        /// </summary>
        public async Task Clear()
        {
            _logger.JalviviaDebug("Clearing search cache");
            using (await _cacheData.CacheLock.WriterLockAsync())
            {
                _cacheData.Conferences.Clear();
                _cacheData.Participants.Clear();
            }
        }

        /// <summary>
        /// Only conference search is supported, and the result is a new list the caller owns.
        /// Matching runs under the reader lock, while domain filtering runs after the lock is
        /// released.
        /// </summary>
        public async Task<List<Conference>> Search(string searchTerm, bool searchConferences, DateTime start, DateTime end, List<string>? filterDomains = null)
        {
            if (!searchConferences)
            {
                // Passing false for searchConferences always fails here, before any lock is taken.
                throw new ArgumentException();
            }
            var ret = new List<Conference>();
            // Lowercased once here because the predicate lowercases names and addresses, which
            // makes the match case-insensitive on both sides.
            searchTerm = searchTerm.ToLower();
            var predicate = GetPredicate(searchConferences);

            using (await _cacheData.CacheLock.ReaderLockAsync())
            {
                // The start..end range only limits conference-name matches. A conference whose
                // participant name or address contains the term is returned whatever its dates.
                ret.AddRange(_cacheData.Conferences.Values.Where(x => predicate(x, searchTerm, start, end)));
            }
            // A null or empty domain list skips filtering, and the unfiltered matches are
            // returned.
            if (filterDomains != null && filterDomains.Count > 0)
            {
                var temp = new List<Conference>();
                temp.AddRange(Helpers.Helpers.ActiveConferencesCustomViewFiltering(ret, new CustomViewCriteria(filterDomains)));
                ret.Clear();
                ret.AddRange(temp);
            }
            return ret;
        }

        /// <summary>
        /// No time range is applied here; every cached conference is handed to the custom-view
        /// filter.
        /// </summary>
        public async Task<List<Conference>> SearchWithCriteria(CustomViewCriteria customViewCriteria)
        {
            var ret = new List<Conference>();

            var confsInTimeRange =
                _cacheData.Conferences.Values
                .ToList()
                .ToList();

            using (await _cacheData.CacheLock.ReaderLockAsync())
            {
                ret.AddRange(Helpers.Helpers.ActiveConferencesCustomViewFiltering(confsInTimeRange, customViewCriteria));
            }
            return ret;
        }

        /// <summary>
        /// A linear scan over the values, because the dictionary is keyed by conference Key, not
        /// Id. It returns null when no conference has that Id.
        /// </summary>
        public async Task<Conference?> GetConference(string conferenceId)
        {
            using (await _cacheData.CacheLock.ReaderLockAsync())
            {
                return _cacheData.Conferences.Values.FirstOrDefault(x => x.Id == conferenceId);
            }
        }

        /// <summary>
        /// Only the key matters, since the refresh reads just FocusedConferenceKeys.Keys. TryAdd
        /// makes repeated marks of the same conference harmless.
        /// </summary>
        private void AddFocusedConferenceKey(Conference conference)
        {
            _cacheData.FocusedConferenceKeys.TryAdd(conference.Key, true);
        }

        /// <summary>
        /// Returns an empty list for an unknown Id. Otherwise it marks the conference as focused,
        /// so the next refresh reloads details for all its participants, even ones seen before.
        /// </summary>
        public async Task<List<Participant>> GetConferenceParticipants(string conferenceId)
        {
            using (await _cacheData.CacheLock.ReaderLockAsync())
            {
                var conf = _cacheData.Conferences.Values.FirstOrDefault(x => x.Id == conferenceId);
                if (conf == null)
                {
                    return new List<Participant>();
                }
                AddFocusedConferenceKey(conf);

                // ToList gives a new list, so the sort below does not reorder the conference's own
                // Participants, although the participant objects are shared with the cache.
                var participants = conf.Participants.ToList();
                participants.Sort((x, y) => x.Start.CompareTo(y.Start));
                return participants;
            }
        }

        /// <summary>
        /// A direct lookup by participant Id; it returns null when the id is not cached.
        /// </summary>
        public async Task<Participant?> GetParticipant(string participantId)
        {
            using (await _cacheData.CacheLock.ReaderLockAsync())
            {
                if (_cacheData.Participants.TryGetValue(participantId, out var participant))
                {
                    return participant;
                }
            }
            return null;
        }

        /// <summary>
        /// RefreshAllConferences loads the conference and participant overviews from all bridges,
        /// then loads the details for new conferences and for new participants or participants of focused conferences.
        /// The participants are put into their conferences and the conferences are processed.
        /// 
        /// The result is compared with the cache:
        /// removed items are removed,
        /// added items are added
        /// and the rest of the participants are updated.
        /// </summary>
        /// <param name="cancellationToken"></param>
        public async Task RefreshAllConferences(CancellationToken cancellationToken = new CancellationToken())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The bridge list is snapshotted, so bridges added during the refresh wait for the
            // next run.
            var bridges = Cache.Bridges.Values.ToList();
            
            // fire requests
            var getAllConferencesTasks = new List<Task<List<Conference>>>();
            var getAllParticipantsTasks = new List<Task<List<Participant>>>();
            var getDialOutNodesTasks = new Dictionary<string, Task<Dictionary<string, string>>>();
            // The three requests per bridge are started without awaiting so that all bridges work
            // concurrently. Dial-out lookups are keyed by bridge id because conferences later find
            // them through their first bridge id.
            foreach (var bridge in bridges)
            {
                cancellationToken.ThrowIfCancellationRequested();
                getAllConferencesTasks.Add(bridge.GetConferenceOverviewAsync());
                getAllParticipantsTasks.Add(bridge.GetParticipantOverviewAsync());
                getDialOutNodesTasks[bridge.Id] = Cache.GetDialOutNodes(bridge);
            }

            // wait for all requests
            await Task.WhenAll(getAllConferencesTasks).WaitAsync(cancellationToken);
            // If any request faults, Task.WhenAll rethrows and the refresh stops before the cache
            // is touched. WaitAsync only stops the waiting on cancellation, not the requests
            // themselves.
            await Task.WhenAll(getAllParticipantsTasks).WaitAsync(cancellationToken);
            await Task.WhenAll(getDialOutNodesTasks.Values).WaitAsync(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // The focus keys are snapshotted so that only these are cleared at the end. A
            // conference focused while this refresh runs keeps its mark for the next one.
            var currentFocusedConferenceKeys = _cacheData.FocusedConferenceKeys.Keys.ToList();
            // parse conferences from the requests
            var allConferences = GetConferences(getAllConferencesTasks);
            // parse participants from the requests 
            var allParticipants = GetAllParticipants(getAllParticipantsTasks);

            // New means the Key was not recorded by the previous refresh. On the first run that
            // set is empty, so every conference counts as new and gets its details requested.
            var newConferences = allConferences.Where(x => !_cacheData.ConferenceKeysLastRefresh.Contains(x.Key)).ToList();
            // The participant's ConferenceKey is translated through GeneratedIdCache before the
            // focus check, because focus marks store the cached conference's Key.
            var newOrUpdatedParticipants = allParticipants.Where
            (
                // new participants by participant id or updated participants for focused conference
                x =>
                    !_cacheData.ParticipantIdsLastRefresh.Contains(x.Id) ||
                    currentFocusedConferenceKeys.Contains(GeneratedIdCache.GetGeneratedConferenceId(x.ConferenceKey)??x.ConferenceKey)
            ).ToList();

            List<Conference> removedConferencesProcessed;
            List<Conference> addedConferencesProcessed;
            List<Participant> removedParticipantsProcessed;
            List<Participant> addedParticipantsProcessed;
            List<Participant> updatedParticipantsProcessed;

            // The reader lock lets lookups continue during the slow detail loading and processing,
            // while Clear and other writers wait until it is released.
            using (await _cacheData.CacheLock.ReaderLockAsync(cancellationToken))
            {
                // load details into new conferences and participants
                await LoadNewConferences(newConferences, allConferences, cancellationToken);
                // Both loaders swap overview objects in allConferences and allParticipants for
                // detailed ones, so they must run before the participants are attached to
                // conferences below.
                await LoadParticipants(newOrUpdatedParticipants, allParticipants, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // now that conferences and participants are loaded, add the participants into the conferences
                LoadParticipantsIntoConferences(allConferences, allParticipants);
                // load dial out meeting nodes for filtering calls by dial out meeting node
                LoadDialOutNodesIntoConferences(allConferences, getDialOutNodesTasks);
                // process conferences
                var allConferencesMerged = await GetProcessedConferences(allConferences, cancellationToken);
                // participants with conference processing also done
                var allParticipantsMerged = GetMergedParticipants(allConferencesMerged);
                // copy the merging on the current cache items so replacing the whole items works to the cache
                var cachedConferences = _cacheData.Conferences.Values.ToList();
                // Conferences present both in the cache and in the fresh result are neither added
                // nor removed by the diff, so the cached objects stay. Only ScheduledMeeting is
                // copied onto them from the processed result.
                var cachedParticipants = _cacheData.Participants.Values.ToList();
                foreach (var conf in _cacheData.Conferences)
                {
                    var merged = allConferencesMerged.Find(c => c.Id.Equals(conf.Value.Id));
                    if (merged != null)
                    {
                        // take the scheduled meeting from the processed conference
                        conf.Value.ScheduledMeeting = merged.ScheduledMeeting;
                    }
                }

                // Conferences are compared by Key. Example: cache holds A and B, and the merged
                // result holds B and C, so A is removed and C is added.
                removedConferencesProcessed = cachedConferences.Except(allConferencesMerged, ConferenceComparer.Key).ToList();
                addedConferencesProcessed = allConferencesMerged.Except(cachedConferences, ConferenceComparer.Key).ToList();

                removedParticipantsProcessed = cachedParticipants.Except(allParticipantsMerged, ParticipantComparer.Id).ToList();
                addedParticipantsProcessed = allParticipantsMerged.Except(cachedParticipants, ParticipantComparer.Id).ToList();
                // Participants in both sets count as updated only if their details were loaded
                // this run. A participant that was seen before and is not focused keeps its cached
                // object.
                updatedParticipantsProcessed = allParticipantsMerged.Except(addedParticipantsProcessed, ParticipantComparer.Id).Where(x => x.ParticipantDetailsLoaded).ToList();
            }

            // The writer lock is taken separately after the reader lock is released, and all cache
            // mutation happens inside it.
            using (await _cacheData.CacheLock.WriterLockAsync(cancellationToken))
            {
                foreach (var removedConference in removedConferencesProcessed)
                {
                    _logger.JalviviaDebug("Removed conference " + removedConference.Name);
                    _cacheData.Conferences.Remove(removedConference.Key, out _);
                    // The generated-id mapping is dropped together with the conference so that it
                    // does not outlive it.
                    GeneratedIdCache.RemoveOriginalConferenceKey(removedConference.Key);
                }
                foreach (var addedConference in addedConferencesProcessed)
                {
                    _logger.JalviviaDebug("Added conference " + addedConference.Name);
                    // TryAdd fails only when the Key is already cached, which is logged.
                    if (!_cacheData.Conferences.TryAdd(addedConference.Key, addedConference))
                    {
                        _logger.JalviviaWarning("conference exists?");
                        Debugger.Break();
                    }
                }

                foreach (var removedParticipant in removedParticipantsProcessed)
                {
                    _logger.JalviviaDebug("Removed participant " + removedParticipant.Id + " " + removedParticipant.Name);
                    _cacheData.Participants.Remove(removedParticipant.Id);
                    // The conference is found under its generated id, falling back to the raw key.
                    // If that conference was removed just above, the lookup fails and nothing more
                    // happens.
                    var generatedId = GeneratedIdCache.GetGeneratedConferenceId(removedParticipant.ConferenceKey) ?? removedParticipant.ConferenceKey;
                    // remove from conference too
                    if (generatedId != null && _cacheData.Conferences.TryGetValue(generatedId, out var conference))
                    {
                        var existingParticipant = conference.Participants.FirstOrDefault(x => x.Id == removedParticipant.Id);
                        if (existingParticipant != null)
                        {
                            conference.Participants.Remove(existingParticipant);
                        }
                        else
                        {
                            _logger.JalviviaWarning("participant not removed?");
                        }
                    }
                }
                foreach (var addedParticipant in addedParticipantsProcessed)
                {
                    _logger.JalviviaDebug("Added participant " + addedParticipant.Id + " " + addedParticipant.Name);
                    if (!_cacheData.Participants.TryAdd(addedParticipant.Id, addedParticipant))
                    {
                        _logger.JalviviaWarning("participant exists?");
                        Debugger.Break();
                    }
                    // add to conference too
                    var generatedId = GeneratedIdCache.GetGeneratedConferenceId(addedParticipant.ConferenceKey) ?? addedParticipant.ConferenceKey;
                    // A newly added conference already carries its participants from
                    // LoadParticipantsIntoConferences, so the Any check stops them from being
                    // added a second time.
                    if (generatedId != null && _cacheData.Conferences.TryGetValue(generatedId, out var conference))
                    {
                        if (!conference.Participants.Any(x => x.Id == addedParticipant.Id))
                        {
                            conference.Participants.Add(addedParticipant);
                        }
                    }
                    else
                    {
                        _logger.JalviviaWarning("new participant with unknown conference " + addedParticipant.ConferenceKey);
                    }
                }
                foreach (var updatedParticipant in updatedParticipantsProcessed)
                {
                    _logger.JalviviaDebug($"Updated participant {updatedParticipant.Id}, {updatedParticipant.Name}, CKey: {updatedParticipant.ConferenceKey}, PKey: {updatedParticipant.ParticipantKey}, address: {updatedParticipant.Address}, destination: {updatedParticipant.DestinationAddress}, source: {updatedParticipant.SourceAddress}, node: {updatedParticipant.Node}, medianode: {updatedParticipant.MediaNode}, direction: {updatedParticipant.Direction}, connected {updatedParticipant.IsConnected}");
                    // The indexer inserts or overwrites, so an updated participant replaces the
                    // cached object outright.
                    _cacheData.Participants[updatedParticipant.Id] = updatedParticipant;
                    // update conference too
                    var generatedId = GeneratedIdCache.GetGeneratedConferenceId(updatedParticipant.ConferenceKey) ?? updatedParticipant.ConferenceKey;
                    if (generatedId != null && _cacheData.Conferences.TryGetValue(generatedId, out var conference))
                    {
                        // SingleOrDefault throws if the conference list holds the same participant
                        // Id twice. The old object is swapped for the fresh one.
                        var existingParticipant = conference.Participants.SingleOrDefault(x => x.Id == updatedParticipant.Id);
                        if (existingParticipant != null)
                        {
                            conference.Participants.Remove(existingParticipant);
                        }
                        conference.Participants.Add(updatedParticipant);
                    }
                    else
                    {
                        _logger.JalviviaWarning("updated participant with unknown conference " + updatedParticipant.ConferenceKey);
                    }
                }
                _cacheData.ConferenceKeysLastRefresh.Clear();
                // The keys come from allConferences after detail loading. A conference whose
                // detail request returned nothing was dropped from that list, so it counts as new
                // again next run and is retried.
                allConferences.ForEach(x => _cacheData.ConferenceKeysLastRefresh.Add(x.Key));
                _cacheData.ParticipantIdsLastRefresh.Clear();
                allParticipants.ForEach(x => _cacheData.ParticipantIdsLastRefresh.Add(x.Id));

                // Only the snapshotted keys are removed, which leaves marks added during this
                // refresh in place.
                foreach (var conferenceKey in currentFocusedConferenceKeys)
                {
                    _cacheData.FocusedConferenceKeys.TryRemove(conferenceKey, out _);
                }
            }
        }

        /// <summary>
        /// Takes participants as they sit in the processed conferences, so the diff sees the same
        /// objects that the conferences hold.
        /// </summary>
        private List<Participant> GetMergedParticipants(List<Conference> allConferencesMerged)
        {
            return allConferencesMerged.SelectMany(x => x.Participants).ToList();
        }

        /// <summary>
        /// Each conference uses the dial-out nodes of its first bridge id only. Conferences with no
        /// bridge id, or with an id not queried, get none.
        /// </summary>
        private void LoadDialOutNodesIntoConferences(List<Conference> allConferences, Dictionary<string, Task<Dictionary<string, string>>> getDialOutNodesTasks)
        {
            foreach (var conference in allConferences)
            {
                var bridgeId = conference.BridgeIds.FirstOrDefault();
                if (!string.IsNullOrEmpty(bridgeId) && getDialOutNodesTasks.ContainsKey(bridgeId))
                {
                    // Result does not block here, because all dial-out tasks were awaited before
                    // this runs.
                    var dialOutNodes = getDialOutNodesTasks[bridgeId].Result;
                    foreach (var dialOutNode in dialOutNodes)
                    {
                        conference.AvailableDialOutNodes.Add(dialOutNode.Key, dialOutNode.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Participants are grouped by ConferenceKey and matched against conference Key. If a
        /// group's conference is absent, for example dropped by LoadNewConferences, the group is
        /// logged and skipped but stays in allParticipants.
        /// </summary>
        private void LoadParticipantsIntoConferences(List<Conference> allConferences, List<Participant> allParticipants)
        {
            var grouped = allParticipants.GroupBy(x => x.ConferenceKey);
            foreach (var participants in grouped)
            {
                var conference = allConferences.FirstOrDefault(x => x.Key == participants.Key);
                if (conference == null)
                {
                    _logger.JalviviaWarning($"new participant {participants.First().Id} with unknown conference {participants.Key}");
                    continue;
                }
                conference.Participants.AddRange(participants);
                // Set only for conferences that received at least one participant.
                conference.ParticipantsLoaded = true;
            }
        }

        /// <summary>
        /// Builds deferred request factories so that no request starts until the WhenAll(5)
        /// extension invokes them. Conferences that already have details, or whose first bridge is
        /// unknown, stay in allConferences unchanged.
        /// </summary>
        private async Task LoadNewConferences(List<Conference> newConferences, List<Conference> allConferences, CancellationToken cancellationToken)
        {
            var requestList = new List<Func<Task<Conference>>>();
            // Conferences whose details are requested; those that are not replaced by the loaded details
            // are removed.
            var conferencesToReplace = new List<Conference>();

            foreach (var newConference in newConferences)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!newConference.ConferenceDetailsLoaded)
                {
                    string bridgeId = newConference.BridgeIds.FirstOrDefault();
                    if (Cache.Bridges.TryGetValue(bridgeId, out var bridge))
                    {
                        requestList.Add(() =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            return bridge.GetConferenceAsync(newConference.Id);
                        });
                        // Tracked so that any conference whose request yields no result can be
                        // dropped from allConferences after the loop below.
                        conferencesToReplace.Add(newConference);
                    }
                }
            }

            if (!requestList.Any())
            {
                return;
            }

            _logger.JalviviaDebug($"Loading details for {requestList.Count} conferences");

            // Each result whose Id matches a new conference replaces that overview object in
            // allConferences.
            var fullConferences = await requestList.WhenAll(5).WaitAsync(cancellationToken);

            foreach (var fullConference in fullConferences)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (fullConference != null)
                {
                    // Single throws unless exactly one new conference has the returned Id.
                    var conferenceToRemove = newConferences.Single(x => x.Id == fullConference.Id);
                    allConferences.Remove(conferenceToRemove);
                    allConferences.Add(fullConference);

                    conferencesToReplace.Remove(conferenceToRemove);
                }
            }

            // Example: three details requested and two returned, so the third conference is
            // removed from allConferences and is treated as new again on the next refresh.
            foreach (var conferenceToRemove in conferencesToReplace)
            {
                allConferences.Remove(conferenceToRemove);
            }

        }
        /// <summary>
        /// Mirrors LoadNewConferences for participants. A participant whose bridge id is unknown is
        /// logged and kept as its overview object, and one whose detail request returns null is
        /// removed from allParticipants.
        /// </summary>
        private async Task LoadParticipants(List<Participant> newParticipants, List<Participant> allParticipants, CancellationToken cancellationToken)
        {
            var requestList = new List<Func<Task<Participant>>>();
            // Participants whose details are requested; those that are not replaced by the loaded details
            // are removed.
            var participantsToReplace = new List<Participant>();

            foreach (var newParticipant in newParticipants)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!newParticipant.ParticipantDetailsLoaded)
                {
                    if (Cache.Bridges.TryGetValue(newParticipant.BridgeId, out var bridge))
                    {
                        requestList.Add(() =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            return bridge.GetParticipantDetailsAsync(newParticipant.Id);
                        });
                        participantsToReplace.Add(newParticipant);
                    }
                    else
                    {
                        _logger.JalviviaWarning("Unknown bridge id " + newParticipant.BridgeId);
                    }
                }
            }

            if (!requestList.Any())
            {
                return;
            }
            
            _logger.JalviviaDebug($"Loading details for {requestList.Count} participants");

            var fullParticipants = await requestList.WhenAll(5).WaitAsync(cancellationToken);
            foreach (var fullParticipant in fullParticipants)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if(fullParticipant != null)
                {
                    // Single throws unless exactly one requested participant has the returned Id.
                    var participantToRemove = newParticipants.Single(x => x.Id == fullParticipant.Id);
                    allParticipants.Remove(participantToRemove);
                    allParticipants.Add(fullParticipant);

                    participantsToReplace.Remove(participantToRemove);
                }
            }

            foreach (var participantToRemove in participantsToReplace)
            {
                allParticipants.Remove(participantToRemove);
            }
        }

        /// <summary>
        /// Concatenates the per-bridge lists in bridge order. Result does not block because the
        /// tasks were awaited by the caller.
        /// </summary>
        private List<Conference> GetConferences(List<Task<List<Conference>>> getAllConferencesTasks)
        {
            var allConferences = new List<Conference>();
            foreach (var bridgeConferences in getAllConferencesTasks)
            {
                var conferences = bridgeConferences.Result;
                foreach (var conference in conferences)
                {
                    allConferences.Add(conference);
                }
            }
            return allConferences;
        }

        /// <summary>
        /// Returns a new list, but the conference objects in it are the cached ones.
        /// </summary>
        public async Task<List<Conference>> GetConferences()
        {
            using (await _cacheData.CacheLock.ReaderLockAsync())
            {
                return _cacheData.Conferences.Values.ToList();
            }
        }

        private async Task<List<Conference>> GetProcessedConferences(List<Conference> allConferences, CancellationToken cancellationToken)
        {
            // The processed list is sorted by Start ascending, so merged participants follow
            // conference start order.
            var ret = await MeetingProcessors.Process(allConferences, cancellationToken);
            ret.Sort((x, y) => x.Start.CompareTo(y.Start));
            return ret;
        }

        /// <summary>
        /// Null entries from a bridge are skipped so that later steps never see a null participant.
        /// </summary>
        private List<Participant> GetAllParticipants(List<Task<List<Participant>>> getAllParticipantsTasks)
        {
            var allParticipants = new List<Participant>();
            foreach (var bridgeParticipants in getAllParticipantsTasks)
            {
                foreach (var participant in bridgeParticipants.Result)
                {
                    if (participant != null)
                    {
                        allParticipants.Add(participant);
                    }
                }
            }
            return allParticipants;
        }
        /// <summary>
        /// The flag is ignored, and the same name-or-participant predicate is always returned.
        /// </summary>
        private Func<Conference, string, DateTime, DateTime, bool> GetPredicate(bool searchConferences)
        {
            Func<Conference, string, DateTime, DateTime, bool> predicate = ConferenceNameOrParticipantContains;
            return predicate;
        }

        /// <summary>
        /// A null conference counts as in range. An end of DateTime.MinValue means no upper bound.
        /// </summary>
        public bool ConferenceInTimeRange(Conference? conference, DateTime start, DateTime end)
        {
            if (conference == null)
            {
                return true;
            }
            if (end == DateTime.MinValue)
            {
                end = DateTime.MaxValue;
            }
            var conferenceEnd = conference.Start.AddSeconds(conference.DurationSeconds);
            // Overlap test. Example: a conference at 10:00 lasting 1800 seconds ends at 10:30, so
            // a range of 10:15 to 11:00 matches, while 10:45 to 11:00 fails because 10:30 is
            // before 10:45.
            return conference.Start <= end && conferenceEnd >= start;
        }

        private bool ConferenceNameContains(Conference conference, string searchTerm, DateTime start, DateTime end)
        {
            // A null name is treated as empty, so any search term other than empty fails.
            return (conference.Name ?? "").ToLower().Contains(searchTerm) && ConferenceInTimeRange(conference, start, end);
        }

        private bool ParticipantContains(Conference conference, string searchTerm, DateTime start, DateTime end)
        {
            // Matches on participant name or address and ignores start and end.
            return conference.Participants.Any(x => (x.Name ?? "").ToLower().Contains(searchTerm) || ((x.Address ?? "").ToLower().Contains(searchTerm)));
        }
        private bool ConferenceNameOrParticipantContains(Conference conference, string searchTerm, DateTime start, DateTime end)
        {
            // Short-circuits, so participants are scanned only when the name check or range check
            // fails.
            return ConferenceNameContains(conference, searchTerm, start, end) || ParticipantContains(conference, searchTerm, start, end);
        }
        /// <summary>
        /// Returns the same snapshot as GetConferences, as a new list holding the cached conference
        /// objects.
        /// </summary>
        public async Task<List<Conference>> GetDebugDump()
        {
            using (await _cacheData.CacheLock.ReaderLockAsync())
            {
                var ret = _cacheData.Conferences.Values.ToList();
                return ret;
            }
        }
    }
}
