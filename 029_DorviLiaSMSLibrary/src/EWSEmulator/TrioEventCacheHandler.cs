/*
 * Keeps a process-wide map, per system email, from meeting id to TrioMeetingState and advances it
 * each time a fresh meeting list arrives. UpdateMeetingStatuses adds unseen ids as Ok and moves
 * cached ids missing from the list one step per call, from Ok to SetToThePast to Delete.
 * ClearDeletedMeetings then removes entries in Delete, and IdAndMeetingStatusList hands out the
 * live inner map for an email. Outer and inner keys both compare case-insensitively.
 * IdAndMeetingStatusList and ClearDeletedMeetings need an earlier UpdateMeetingStatuses for the
 * same email, or the indexer throws KeyNotFoundException.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using DorviLia.SMS.Library.Models;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.EWSEmulator {
    public static class TrioEventCacheHandler {
        /// <summary>
        /// Shared by every caller in the process. Because the maps are ConcurrentDictionary
        /// instances, the loops below can enumerate them while entries are updated or removed
        /// without throwing.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, TrioMeetingState>> MeetingStateCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// For a known email, cached ids absent from incoming_meetings are aged first, and then
        /// incoming ids not yet cached are added as Ok. An id that is present keeps its current
        /// state, even SetToThePast. For example, an id missing on two successive calls goes Ok,
        /// then SetToThePast, then Delete, and stays Delete until ClearDeletedMeetings removes it.
        /// </summary>
        public static void UpdateMeetingStatuses(string email, List<ScheduledMeeting> incoming_meetings, ILogger logger) {
            if (MeetingStateCache.ContainsKey(email)) {
                foreach (var meeting_state in MeetingStateCache[email]) {
                    if (!incoming_meetings.Any((incoming_meeting) => meeting_state.Key == incoming_meeting.Id.ToString())) {

                        //The item does not exist in the incoming list, so we set its state to past.
                        //I am using a 2 state system in order to make sure that the state is not cleared in the same cycle.
                        //Otherwise PMs might not include it in the latest list of DELETED meetings.
                        if (MeetingStateCache[email][meeting_state.Key] == TrioMeetingState.Ok) {
                            // TryUpdate succeeds only if the value is still Ok, so a concurrent
                            // change between the check and the update is logged rather than
                            // overwritten.
                            if (!MeetingStateCache[email].TryUpdate(meeting_state.Key, TrioMeetingState.SetToThePast, TrioMeetingState.Ok)) {
                                logger.JalviviaTrace($"Could not update entry {meeting_state.Key} in the cache in {email}");
                            }
                            else {
                                logger.JalviviaTrace($"Successfully updated cache entry {meeting_state.Key} from Ok to SetToThePast in {email}");
                            }
                        }
                        else if (MeetingStateCache[email][meeting_state.Key] == TrioMeetingState.SetToThePast) {
                            if (!MeetingStateCache[email].TryUpdate(meeting_state.Key, TrioMeetingState.Delete, TrioMeetingState.SetToThePast)) {
                                logger.JalviviaTrace($"Could not update entry {meeting_state.Key} in the cache in {email}");
                            }
                            else {
                                logger.JalviviaTrace($"Successfully updated cache entry {meeting_state.Key} from SetToThePast to Delete in {email}");
                            }
                        }
                    }
                }

                //If there are new entries, which are not in the cache we add them (which means the naming is incorrect, since it is used for updates as well).
                foreach (var incoming_meeting in incoming_meetings) {
                    var notInCache = true;
                    foreach (var cached_meeting_state in MeetingStateCache[email]) {
                        if (incoming_meeting.Id.ToString() == cached_meeting_state.Key) {
                            notInCache = false;
                            break;
                        }
                    }

                    if (notInCache) {
                        // TryAdd fails if the id was added in the meantime or appears twice in
                        // incoming_meetings, and the failure is only logged.
                        if (!MeetingStateCache[email].TryAdd(incoming_meeting.Id.ToString(), TrioMeetingState.Ok)) {
                            logger.JalviviaTrace($"Unable to add {incoming_meeting.Id} to the cache");
                        }
                        else {
                            logger.JalviviaTrace($"Successfully added {incoming_meeting.Id} to the cache");
                        }
                    }
                }
            }
            else {
                // The indexer replaces any map stored for this email after the ContainsKey check,
                // and then every incoming id starts as Ok.
                MeetingStateCache[email] = new ConcurrentDictionary<string, TrioMeetingState>(StringComparer.OrdinalIgnoreCase);
                foreach (var meeting in incoming_meetings) {
                    if (!MeetingStateCache[email].TryAdd(meeting.Id.ToString(), TrioMeetingState.Ok)) {
                        logger.JalviviaTrace($"Unable to add {meeting.Id} to the cache");
                    }
                    else {
                        logger.JalviviaTrace($"Successfully added {meeting.Id} to the cache");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached map itself, not a copy, so callers see later updates and any change
        /// they make lands in the cache.
        /// </summary>
        public static ConcurrentDictionary<string, TrioMeetingState> IdAndMeetingStatusList(string trio_system_email) {
            return MeetingStateCache[trio_system_email];
        }

        /// <summary>
        /// Removes every entry in Delete for the email and leaves Ok and SetToThePast entries in
        /// place.
        /// </summary>
        public static void ClearDeletedMeetings(string trio_system_email, ILogger logger) {
            foreach (var item in MeetingStateCache[trio_system_email]) {
                if (item.Value == TrioMeetingState.Delete) {
                    if (!MeetingStateCache[trio_system_email].TryRemove(item.Key, out _)) {
                        logger.JalviviaTrace($"Unable to delete {item.Key} from the cache");
                    }
                    else {
                        logger.JalviviaTrace($"Successfully deleted {item.Key} from the cache");
                    }
                }
            }
        }

        /// <summary>
        /// Drops every email's map, so the next UpdateMeetingStatuses for any email starts over
        /// with all incoming ids as Ok.
        /// </summary>
        public static void Clear() {
            MeetingStateCache.Clear();
        }
    }
}
