/*
 * Picks a virtual meeting room URI for one or more meeting occurrences and checks whether a URI is
 * free in a time window. Candidate pools come from the pool ids of endpoints whose alias matches a
 * participant address, filtered by each pool's conditions and ordered by priority.
 * GetUriSuggestion walks those pools in order, and GetAvailableUriFromPool walks one pool's URIs
 * until IsUriAvailable finds one whose stored reservations don't overlap. GetAndAllocateUri then
 * records a reservation for the chosen URI through the repository. All checks read pools,
 * endpoints and time buffers from the shared ApplicationSettings.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DorviLia.SMS.Library
{
    public class VMRPoolManager
    {
        private readonly ILogger<VMRPoolManager> _logger;
        private ApplicationSettings appSettings;

        private IUriReservationsRepository UriReservationsRepository { get; }

        /// <summary>
        /// One instance serves every call. It picks the starting index inside a pre-provisioned
        /// pool, and is also handed to RandomLong for one-time pools, so searches start at a random
        /// point instead of always at the first URI.
        /// </summary>
        private readonly Random random = new Random();

        public VMRPoolManager(ILogger<VMRPoolManager> logger, ApplicationSettings appSettings, IUriReservationsRepository uriReservationsRepository)
        {
            _logger = logger;
            this.appSettings = appSettings;
            UriReservationsRepository = uriReservationsRepository;
        }

        public List<VMRPool> GetVMRPoolCandidates(params ScheduledMeeting[] meetings)
        {
            //get all possible vmr pools for the meeting, such as for all endpoints in the meeting
            var meetingrooms = meetings.SelectMany(x => x.participants.Select(y=>y.EmailAddress)).Distinct();
            // Aliases match addresses case-insensitively, so "Room1@x" and "room1@x" pick the same
            // endpoint.
            var endpoints = appSettings.endpoints.Where(x => meetingrooms.Contains(x.Alias, StringComparer.OrdinalIgnoreCase));
            var vmrPoolIds = endpoints.Select(x => x.vmrPoolId).Distinct().ToList();
            // A pool qualifies only if one of the matched endpoints points to it and all its
            // conditions hold for every occurrence; a lower Priority value comes first.
            var vmrPoolCandidates = appSettings.VMRPools.Where(x => vmrPoolIds.Contains(x.Id) && ConditionsSatisfied(x, meetings)).OrderBy(x => x.Priority).ToList();

            //see if there is a valid default pool we should use
            if (!vmrPoolCandidates.Any(x => x.IsDefault))
            {
                var defaultPool = appSettings.VMRPools.FirstOrDefault(x => x.IsDefault);
                if (defaultPool != null) vmrPoolCandidates.Add(defaultPool);
            }
            return vmrPoolCandidates;
        }

        public bool HasValidVMRPool(params ScheduledMeeting[] meetingOccurrences)
        {
            // An occurrence passes when it has no pool id at all or its id still names a
            // configured pool; one unknown id anywhere makes the whole call false.
            return meetingOccurrences.All(x=>string.IsNullOrEmpty(x.VMRPoolId) || appSettings.VMRPools.Any(y => y.Id == x.VMRPoolId));
        }

        //scenario: if the meeting's vmr pool has been removed, but it still has a saved vmr uri
        //this checks to see if the uri is still valid for other pools and returns true if it's ok to use it
        public bool MeetingHasInvalidVMRPoolButMatchesOtherPool(string vmrPoolId, params ScheduledMeeting[] meetingOccurrences)
        {
            // Occurrences may carry different saved URIs, and each distinct one must belong to the
            // substitute pool for the result to be true.
            var vmruris = meetingOccurrences.Select(x => x.VMRURI).Distinct().ToList();

            //no need to receive an uri or there is a valid vmrpool id
            if (vmruris.Any(x => string.IsNullOrEmpty(x)))
            {
                return false;
            }
            if (HasValidVMRPool(meetingOccurrences))
            {
                return false;
            }

            var vmrPool = appSettings.VMRPools.FirstOrDefault(x=>x.Id == vmrPoolId);

            if (vmrPool == null)
            {
                return false;
            }

            //we have a valid pool, even though the room pool not valid... so check that the uri is still valid for this pool
            if (!vmruris.All(x => vmrPool.PoolContainsUri(x))) {
                return false;
            }

            return true;
        }

        //scenario: if the meeting's vmr pool has been removed, but it still has a saved vmr uri
        //this checks to see if the uri is still valid for other pools and returns true if it's ok to use it
        public bool RecurringMeetingHasInvalidVMRPoolButMatchesOtherPool(string vmrPoolId, RecurringMeeting recurringMeeting){

            //no need to receive an uri or there is a valid vmrpool id
            if (string.IsNullOrEmpty(recurringMeeting.GlobalVMRURI))
            {
                return false;
            }
            if (string.IsNullOrEmpty(recurringMeeting.VmrPoolId) || appSettings.VMRPools.Any(x => x.Id == recurringMeeting.VmrPoolId))
            {
                return false;
            }

            // The substitute pool comes from the vmrPoolId argument, not from the meeting's own
            // pool id, which at this point is known to be non-empty and no longer configured.
            var vmrPool = appSettings.VMRPools.FirstOrDefault(x => x.Id == vmrPoolId);

            if (vmrPool == null) {
                return false;
            }

            //we have a valid pool, even though the room pool not valid... so check that the uri is still valid for this pool
            if (!vmrPool.PoolContainsUri(recurringMeeting.GlobalVMRURI))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throws when no pool matches or when every candidate pool is full. Callers that need a
        /// non-throwing result go through GetAndAllocateUri.
        /// </summary>
        public VMRInfo GetUriSuggestion(IDbConnection db, params ScheduledMeeting[] meetingOccurrences)
        {
            var vmrPoolCandidates = GetVMRPoolCandidates(meetingOccurrences);

            if (!vmrPoolCandidates.Any())
            {
                _logger.JalviviaError("Unable to find an available vmr pool for this conference");
                throw new Exception("Unable to find an available vmr pool for this conference");
            }
            
            //go through the pool candiates and use the first pool with an available uri
            var poolIndex = 0;
            VMRInfo result = null;
            VMRPool currentPool;
            // A do-while is safe here because the empty-list case has already thrown, so index 0
            // always exists.
            do
            {
                currentPool = vmrPoolCandidates[poolIndex];
                result = GetAvailableUriFromPool(db, currentPool, meetingOccurrences.ToArray());
                if (result != null)
                {
                    break;
                }
                poolIndex++;
            } while (poolIndex < vmrPoolCandidates.Count);

            if(result == null) {
                _logger.JalviviaError("Unable to find an available vmr this conference, all pools are full.");
                throw new Exception("Unable to find an available vmr this conference, all pools are full.");
            }

            return result;
        }

        //return the first avilable uri in a pool
        private VMRInfo GetAvailableUriFromPool(IDbConnection db, VMRPool vmrPool, params ScheduledMeeting[] meetingOccurrences)
        {

            var result = new VMRInfo();
            var poolCount = 0L;
            var eventIndex = 0;
            var numericalUriOffset = 0L;

            if (vmrPool is OneTimeVMRPool)
            {
                var onetimePool = (OneTimeVMRPool)vmrPool;
                // The search starts at a random offset inside the pool's range and then steps
                // upward from there.
                numericalUriOffset = RandomLong.LongRandom(onetimePool.RangeStart, onetimePool.RangeEnd, random);
                result.VMRPoolId = onetimePool.Id;
                result.Uri = onetimePool.Prefix + numericalUriOffset.ToString() + "@" + onetimePool.Domain;
                // NumericUri is the run of digits just before '@'. For example, prefix "vmr",
                // offset 1234 and any domain give "vmr1234@…" and NumericUri "1234"; any digits at
                // the end of the prefix would be included too.
                result.NumericUri = Regex.Match(result.Uri, @"\d+@").Value.TrimEnd('@');
                result.IsPreProvisioned = false;

                if (onetimePool.GenerateHostPins)
                {
                    // Pins are eight-digit numbers, since GetInt32 excludes its upper bound; a pin
                    // stays unset when its flag is off.
                    result.HostPin = RandomNumberGenerator.GetInt32(10000000, 99999999);
                }
                if (onetimePool.GenerateGuestPins)
                {
                    result.GuestPin = RandomNumberGenerator.GetInt32(10000000, 99999999);
                    // Redraws the guest pin until it differs from the host pin. When host pins are
                    // not generated, the comparison is against the unset value.
                    while(result.GuestPin == result.HostPin)
                    {
                        result.GuestPin = RandomNumberGenerator.GetInt32(10000000, 99999999);
                    }
                }

                // The loop below runs poolCount + 1 times, which covers RangeEnd - RangeStart + 1
                // offsets for a one-time pool.
                poolCount = onetimePool.RangeEnd - onetimePool.RangeStart;
            }
            else
            {
                var preProvisionedPool = (PreProvisionedVMRPool)vmrPool;
                result.VMRPoolId = preProvisionedPool.Id;
                // An empty VMRs list makes Next(0) return 0, and the indexing on the next line
                // throws.
                eventIndex = random.Next(preProvisionedPool.VMRs.Count);
                var vmrInfo = preProvisionedPool.VMRs[eventIndex];
                result.NumericUri = vmrInfo.NumericUri;
                result.Uri = vmrInfo.Uri;
                result.HostPin = vmrInfo.HostPin;
                result.GuestPin = vmrInfo.GuestPin;
                result.IsPreProvisioned = true;
                poolCount = preProvisionedPool.VMRs.Count;
            }
            
            //go through the uris trying to find an available uri
            long i;
            // Each pass checks the current URI first and advances only on a clash, so the randomly
            // chosen starting URI is the first one tried.
            for (i = 0; i <= poolCount; i++)
            {
                if (IsUriAvailable(db, result.Uri, meetingOccurrences.ToArray()))
                {
                    break;
                }
                if (vmrPool is OneTimeVMRPool)
                {
                    var onetimePool = (OneTimeVMRPool)vmrPool;
                    // The offset wraps from RangeEnd back to RangeStart, so a start near the end
                    // still reaches the lower part of the range.
                    if (numericalUriOffset == onetimePool.RangeEnd)
                    {
                        numericalUriOffset = onetimePool.RangeStart;
                    }
                    else
                    {
                        numericalUriOffset++;
                    }
                    result.Uri = onetimePool.Prefix + numericalUriOffset.ToString() + "@" + onetimePool.Domain;
                    result.NumericUri = Regex.Match(result.Uri, @"\d+@").Value.TrimEnd('@');
                } else {
                    var preProvisionedPool = (PreProvisionedVMRPool)vmrPool;
                    // The index wraps to 0 after the last entry, giving a circular walk that
                    // starts at the random index.
                    if (eventIndex == preProvisionedPool.VMRs.Count - 1)
                    {
                        eventIndex = 0;
                    }
                    else
                    {
                        eventIndex++;
                    }
                    var vmrInfo = preProvisionedPool.VMRs[eventIndex];
                    result.NumericUri = vmrInfo.NumericUri;
                    result.Uri = vmrInfo.Uri;
                    result.HostPin = vmrInfo.HostPin;
                    result.GuestPin = vmrInfo.GuestPin;
                }
                
            }

            // i only passes poolCount when the loop ran out without a break, which means nothing
            // was free; a found URI leaves i at or below poolCount.
            if (i > poolCount)
            {
                result = null;
            }

            return result;
        }

        private bool ConditionsSatisfied(VMRPool vmrPool, params ScheduledMeeting[] meetings) {

            // With no conditions the pool is accepted. Otherwise every condition must hold for
            // every occurrence, not just one of them.
            if (!vmrPool.Conditions.Any())
            {
                return true;
            }

            return vmrPool.Conditions.All(x => meetings.All(y => x.Satisfied(appSettings,vmrPool, y)));
        }

        public VMRInfo GetAndAllocateUri(IDbConnection db, ScheduledMeeting meeting)
        {
            var meetingId = meeting.Id.ToString();
            var reservationStart = meeting.meeting.starttime;
            var reservationEnd = meeting.meeting.endtime;

            VMRInfo vmrInfo = null;
            // Any failure to find a URI, whether no pools or all pools full, comes back as an
            // empty VMRInfo and no reservation is written. Callers must check Uri rather than
            // catch.
            try {
                vmrInfo = GetUriSuggestion(db, meeting);
            } catch (Exception) {
                return new VMRInfo();
            } 
            
            // The reservation covers the meeting's raw start and end. The buffers are added only
            // when reservations are compared in IsOverlapping.
            UriReservationsRepository.AddReservation(db, meetingId, vmrInfo.Uri, reservationStart, reservationEnd);

            return vmrInfo;
        }

        public bool IsUriAvailable(IDbConnection db, string uri, params ScheduledMeeting[] meetings){
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }
            var reservations = UriReservationsRepository.GetReservationsForUri(db, uri);

            // A URI with no reservations is free for any times.
            if (!reservations.Any()) {
                return true;
            }

            foreach (var meeting in meetings)
            {
                // Reservations that belong to the same meeting id are ignored, so re-checking a
                // meeting's own URI does not block it. A clash with any single occurrence makes
                // the URI unavailable.
                if (
                    reservations
                        .Where(x => IsOverlapping(meeting.meeting.starttime, meeting.meeting.endtime, x.ReservationStart, x.ReservationEnd))
                        .Where(x => x.MeetingId != meeting.Id.ToString()).Any())
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsOverlapping(DateTime meetingStart, DateTime meetingEnd, DateTime reservationStart, DateTime reservationEnd)
        {
            // Both ranges are widened by the buffers before comparing, so two bookings clash when
            // the gap between them is at most StartBuffer + EndBuffer. With both buffers at 5
            // minutes, a 10:00–11:00 meeting clashes with a reservation from 11:08 (11:05 >=
            // 11:03) but not with one from 11:11 (11:05 < 11:06).
            return meetingStart.AddMinutes(-1 * appSettings.StartBuffer) <= (reservationEnd.AddMinutes(appSettings.EndBuffer)) && meetingEnd.AddMinutes(appSettings.EndBuffer) >= (reservationStart.AddMinutes(-1 * appSettings.StartBuffer));
        }

        public bool IsUriAvailable(IDbConnection db, string meetingUniqueId, string uri, DateTime dateFrom, DateTime dateTo) {

            // This overload checks a single window for one meeting id, and it rejects
            // whitespace-only URIs as well as empty ones.
            if (string.IsNullOrWhiteSpace(uri))
            {
                return false;
            }

            var reservations = UriReservationsRepository.GetReservationsForUri(db, uri);

            if (!reservations.Any()) {
                return true;
            }

            foreach (var reservation in reservations) {
                if (IsOverlapping(dateFrom, dateTo, reservation.ReservationStart, reservation.ReservationEnd) && reservation.MeetingId != meetingUniqueId) {
                    return false;
                }
            }

            return true;
        }
    }
}
