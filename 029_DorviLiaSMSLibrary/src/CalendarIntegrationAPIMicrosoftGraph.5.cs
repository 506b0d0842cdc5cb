/*
 * Reconciles one recurring calendar series, as read for a single room endpoint, with the stored
 * series record and its stored occurrences, and reports the results through four out lists. It
 * drops invalid occurrences and then loads the stored state by the series' clean global object id.
 * For a known series it merges each occurrence: it adds the room as a participant, refreshes the
 * subject and invitees, flags changes, re-handles modified exceptions along with their pool URI
 * reservation, and spreads a changed found URI; stored occurrences missing from the feed are then
 * deleted. For an unknown series it builds a new record and removes single occurrences stored
 * earlier. When a change is flagged, it picks a shared pool URI and pins, then runs HandleMeeting
 * for each occurrence before rewriting and upserting the series summary.
 */
#pragma warning disable CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context.
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item.Calendars.Item.Events;
using Microsoft.Graph.Users.Item.Calendars.Item.Events.Item.Instances;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Polly;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Models;
using DorviLia.SMS.Library.Extensions;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Xml.Serialization;
using MeetingType = DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum;
using MeetingVariantType = DorviLia.Core.Library.Models.MeetingVariantType;
using Endpoint = DorviLia.SMS.Library.Models.Endpoint;
namespace DorviLia.SMS.Library;

public partial class CalendarIntegrationAPIMicrosoftGraph : CalendarIntegrationAPIAbstract
{
    /// <summary>
    /// Expects every entry in meetingOccurrences to belong to one series, because the series key is
    /// taken from the first entry. Results go out only through the four lists: updated occurrences,
    /// cancelled ones, endpoints that need a forced update, and nonSupportedMeetings, which this
    /// method never fills.
    /// </summary>
    private void HandleRecurringMeeting(IDbConnection db, int syncGeneration, List<Meeting> meetingOccurrences, Endpoint endpoint, out List<ScheduledMeeting> updatedMeetings, out List<Meeting> nonSupportedMeetings, out List<Endpoint> forceUpdateEndpoints, out List<ScheduledMeeting> cancelledMeetings)
    {
        // The out lists are assigned before any return, so callers get empty lists, never
        // unassigned ones, even when every occurrence is dropped below.
        updatedMeetings = new List<ScheduledMeeting>();
        nonSupportedMeetings = new List<Meeting>();
        cancelledMeetings = new List<ScheduledMeeting>();
        forceUpdateEndpoints = new List<Endpoint>();

        // An occurrence that fails IsMeetingValid is removed. Only the first such status is
        // logged, even when several fail.
        if (meetingOccurrences.Any(x => !x.IsMeetingValid()))
        {
            _logger.JalviviaWarning($"At least one occurrence was booked as {meetingOccurrences.First(x => !x.IsMeetingValid()).MeetingStatus}, and therefore ignored by JOIN or treated as deleted if the meeting was seen before.");
            meetingOccurrences = meetingOccurrences.Where(x => x.IsMeetingValid()).ToList();
            // When nothing valid remains, the method returns before touching the store, so this
            // pass neither updates the series record nor deletes any stored occurrence.
            if (!meetingOccurrences.Any())
            {
                return;
            }
        }

        // Both lookups use the first occurrence's id. They find the stored series, which may be
        // null for a new series, and every stored occurrence sharing that id, including modified
        // exceptions.
        string globalObjectId = meetingOccurrences[0].cleanGlobalObjectId;
        RecurringMeeting existingRecurringMeeting = RecurringMeetingRepository.GetRecurringMeetingByUniqueGlobalMeetingId(db, globalObjectId);
        var existingOccurrencesForThisMeeting = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, globalObjectId);
        // Every branch below can set this flag. It alone decides whether the pool URI selection
        // and the HandleMeeting calls run for the whole series.
        bool thereIsAChange = false;

        if (existingRecurringMeeting is not null)
        {
            foreach (Meeting meetingOccurrence in meetingOccurrences)
            {
                bool isSingleOccurrence = false;
                // Collects each distinct non-empty master id seen across the occurrences. A repeat
                // or an empty id is not added.
                if (!string.IsNullOrEmpty(meetingOccurrence.RecurringInfo.Id) && !existingRecurringMeeting.RecurringMasterUniqueIds.Contains(meetingOccurrence.RecurringInfo.Id))
                {
                    existingRecurringMeeting.RecurringMasterUniqueIds.Add(meetingOccurrence.RecurringInfo.Id);
                }
                // The stored title is kept before it is overwritten, so the subject comparison
                // further down can still spot a rename.
                var currentSubject = existingRecurringMeeting.MeetingTitle;
                // A null subject falls back to the organizer's names. For first name Ann and last
                // name Lee the title becomes "Ann Lee".
                var subject = meetingOccurrence.subject ?? (meetingOccurrence.organizer_firstname + " " + meetingOccurrence.organizer_lastname);
                existingRecurringMeeting.MeetingTitle = subject;
                // Only stored occurrences that match this occurrence and are not modified
                // exceptions count here. Exceptions are handled separately in the Modified branch
                // below.
                var occurrencesOfMeeting = existingOccurrencesForThisMeeting.Where(d => this.IsSameOccurrence(d.meeting, meetingOccurrence) && d.meeting.MeetingVariant != MeetingVariantType.Modified).ToList();

                // An occurrence is new when nothing stored matches it and it is not itself an
                // exception. A new occurrence skips the sequence-number merge and is created only
                // if the series is recalculated later.
                bool isNewRecurrenceOccurrenceForScheduledMeeting = !occurrencesOfMeeting.Any() && meetingOccurrence.MeetingVariant != MeetingVariantType.Modified;
                if (isNewRecurrenceOccurrenceForScheduledMeeting)
                {
                    _logger.JalviviaInformation($"Found new occurrence for meeting '{subject}' starting at {meetingOccurrence.starttime}");
                }
                if (!isNewRecurrenceOccurrenceForScheduledMeeting)
                {
                    // A sequence number above the stored one means the series was sent again. The
                    // code reads this as a room newly added to the series.
                    bool isNewResourceAccountInSeries = meetingOccurrence.AppointmentSequenceNumber > existingRecurringMeeting.AppointmentSequenceNumber;
                    // The block runs when the sequence is not newer, or when no matching stored
                    // occurrence lists this endpoint. Example: with stored sequence 3, an incoming
                    // 3 enters the block; an incoming 4 enters only if the room is missing from
                    // every match.
                    if (meetingOccurrence.AppointmentSequenceNumber <= existingRecurringMeeting.AppointmentSequenceNumber || !occurrencesOfMeeting.Any(m => m.participants.Any(p => p.EmailAddress.EqualsIgnoreCase(endpoint.Alias))))
                    {
                        // The three branches differ only in their log message, except the last
                        // one. It sets isSingleOccurrence, which skips the recurrence-info
                        // comparison and the found-URI propagation later for this occurrence.
                        if (isNewResourceAccountInSeries)
                        {
                            _logger.JalviviaInformation($"Meeting '{subject}' has a new meeting room '{endpoint.Alias}' added to the series, adding it to the existing meetings");
                        }
                        else if (this.GetCurrentConfiguration().CreateVMRmeetings && this.GetCurrentConfiguration().CreateVMRmeetingsOnlyWhenResoureAccountIsAdded && endpoint.Alias.EqualsIgnoreCase(this.GetCurrentConfiguration().oneTimeVMRresourcesAccount))
                        {
                            _logger.JalviviaInformation($"Meeting '{subject}' with sequence number {meetingOccurrence.AppointmentSequenceNumber} is already handled, but the conditional one-time-vmr resource is newly added to the series.");
                        }
                        else
                        {
                            _logger.JalviviaInformation($"Meeting '{subject}' with sequence number {meetingOccurrence.AppointmentSequenceNumber} is already handled, only processing modified and deleted occurences.");
                            isSingleOccurrence = true;
                        }
                        if (occurrencesOfMeeting.Count > 0)
                        {
                            foreach (var occurrenceOfMeeting in occurrencesOfMeeting)
                            {
                                bool addParticipant = false;
                                // A stored occurrence that lacks this room gets it as a
                                // participant. It is also marked as updated and forces
                                // recalculation.
                                if (!occurrenceOfMeeting.participants.Any(y => y.EmailAddress.EqualsIgnoreCase(endpoint.Alias)))
                                {
                                    addParticipant = true;
                                    thereIsAChange = true;
                                    updatedMeetings.AddOrReplace(occurrenceOfMeeting, ScheduledMeeting.IdComparer);
                                }
                                // The lambda applies to the stored record: it stamps the sync
                                // generation, refreshes the subject, and adds the participant only
                                // when addParticipant was set in this iteration.
                                ScheduledMeetingRepository.MergeUpsert(occurrenceOfMeeting, x =>
                                {
                                    x.LastSyncGen = syncGeneration;
                                    x.meeting.subject = subject;
                                    if (addParticipant)
                                    {
                                        x.addParticipant(meetingOccurrence, endpoint, "");
                                    }
                                });
                            }
                        }
                    }
                }

                if (occurrencesOfMeeting.Count > 0)
                {
                    foreach (var @scheduledMeeting in occurrencesOfMeeting)
                    {
                        // Three checks run in order against the stored occurrence: basic meeting
                        // type, meeting URL compared ordinally with null read as empty, and
                        // meeting id. The first difference flags a change.
                        if (!(meetingOccurrence.Matchingresult?.SelectedBasicMeetingType).IsEquivalentTo(@scheduledMeeting.BasicMeetingType))
                        {
                            thereIsAChange = true;
                        }
                        else if (!string.Equals(meetingOccurrence.Matchingresult?.MatchingResults_primary?.MeetingUrl ?? string.Empty, @scheduledMeeting.URL ?? string.Empty, StringComparison.Ordinal))
                        {
                            thereIsAChange = true;
                        }
                        else if ((meetingOccurrence.Matchingresult?.MatchingResults_primary?.MeetingId ?? string.Empty) != (@scheduledMeeting.CoreMeeting?.MeetingEntrypoint?.MeetingId ?? string.Empty))
                        {
                            thereIsAChange = true;
                        }
                        var updateInvitees = false;
                        // Invitees are compared as sorted, comma-joined strings, so order does not
                        // matter. For example, [b, a] and [a, b] both become "a,b".
                        if (string.Join(",", meetingOccurrence.Invitees.OrderBy(y => y)) != string.Join(",", @scheduledMeeting.meeting.Invitees.OrderBy(y => y)))
                        {
                            updateInvitees = true;
                            var caption = meetingOccurrence.subject ?? meetingOccurrence.organizer_firstname;
                            _logger.JalviviaInformation($"Invitees list for recurring meeting '{caption} {meetingOccurrence.organizer_lastname}' changed. Updating the invitees list for all occurences (not exceptions) and flagging as updated meetings.");
                            // The in-memory object is updated as well as the stored one, so later
                            // steps in this call see the new list.
                            @scheduledMeeting.meeting.Invitees = meetingOccurrence.Invitees;
                        }
                        ScheduledMeetingRepository.MergeUpsert(@scheduledMeeting, x =>
                        {
                            x.LastSyncGen = syncGeneration;
                            x.meeting.subject = subject;
                            if (updateInvitees)
                            {
                                x.meeting.Invitees = meetingOccurrence.Invitees;
                            }
                        }
                        );
                    }
                }
                if (!isSingleOccurrence)
                {
                    // The series-level fields are compared only when the occurrence was not
                    // reduced to single-occurrence handling. The first field that differs, ending
                    // with the title, flags a change.
                    if (meetingOccurrence.RecurringInfo.RecurrenceType != existingRecurringMeeting.RecurringInfo.RecurrenceType)
                    {
                        thereIsAChange = true;
                    }
                    else if (meetingOccurrence.RecurringInfo.RecurrencePattern != existingRecurringMeeting.RecurringInfo.RecurrencePattern)
                    {
                        thereIsAChange = true;
                    }
                    else if (meetingOccurrence.RecurringInfo.DurationMinutes != existingRecurringMeeting.RecurringInfo.DurationMinutes)
                    {
                        thereIsAChange = true;
                    }
                    else if (meetingOccurrence.RecurringInfo.NumberOfOccurrences != existingRecurringMeeting.RecurringInfo.NumberOfOccurrences)
                    {
                        thereIsAChange = true;
                    }
                    else if (meetingOccurrence.RecurringInfo.RecurrenceEndDate != existingRecurringMeeting.RecurringInfo.RecurrenceEndDate)
                    {
                        thereIsAChange = true;
                    }
                    else if (meetingOccurrence.RecurringInfo.RecurrenceStartDate != existingRecurringMeeting.RecurringInfo.RecurrenceStartDate)
                    {
                        thereIsAChange = true;
                    }
                    else if (meetingOccurrence.RecurringInfo.Start != existingRecurringMeeting.RecurringInfo.Start)
                    {
                        thereIsAChange = true;
                    }
                    else if (subject != currentSubject)
                    {
                        thereIsAChange = true;
                    }
                }

                // Modified exceptions are re-handled one by one. Those already started are skipped
                // by continue, which also skips the found-URI and NativeID steps for this
                // occurrence.
                if (meetingOccurrence.MeetingVariant == MeetingVariantType.Modified)
                {
                    if (meetingOccurrence.starttime < DateTime.UtcNow)
                    {
                        _logger.JalviviaInformation($"Skipping historical occurence with Start {meetingOccurrence.starttime}");
                        continue;
                    }
                    bool dialInsFound = false;
                    bool dialoutFound = false;
                    bool somethingChanged = false;
                    bool additional_participants_detected = false;
                    // Unlike occurrencesOfMeeting, this lookup also matches stored modified
                    // exceptions. When nothing matches, nothing is done for the exception here.
                    ScheduledMeeting modifiedMeeting = existingOccurrencesForThisMeeting.FirstOrDefault(x => IsSameOccurrence(x.meeting, meetingOccurrence));

                    if (modifiedMeeting != null)
                    {
                        // The flag is read before addOrUpdateMeeting runs, because that call
                        // returns the record that replaces this one.
                        var modifiedMeetingHadNonPoolGlobalVMR = modifiedMeeting.meeting.HasNonVmrPoolUri;

                        var modifiedMeetingObj = addOrUpdateMeeting(db, syncGeneration, meetingOccurrence, endpoint, out dialInsFound, out dialoutFound, out somethingChanged, out additional_participants_detected, "");
                        var modifiedMeetingI = modifiedMeetingObj as ScheduledMeeting;
                        // The stored list gets the returned record in place of the old one. The
                        // deletion check at the end then compares against the current object.
                        existingOccurrencesForThisMeeting.Remove(modifiedMeeting);
                        existingOccurrencesForThisMeeting.Add(modifiedMeetingI);
                        modifiedMeeting = modifiedMeetingI;

                        // Pool URI handling applies only when the occurrence had no non-pool URI
                        // before, and conditional VMR creation accepts its room emails and title.
                        if (!modifiedMeetingHadNonPoolGlobalVMR && this.GetCurrentConfiguration().createVMRMeetingsConditional(modifiedMeeting.GetMeetingRoomParticipantEmails(), modifiedMeeting.MeetingTitle))
                        {
                            // Checks whether the reserved pool URI is still free for the
                            // exception's new start and end times.
                            bool isAvailable = VmrPoolManager.IsUriAvailable(db, modifiedMeeting.Id.ToString(), modifiedMeeting.VMRURI, meetingOccurrence.starttime, meetingOccurrence.endtime);

                            if (!isAvailable)
                            {
                                // When the URI is taken, the old reservation is released and a
                                // fresh URI is allocated. A pre-provisioned URI becomes a
                                // RealGlobalMeeting entry point; any other URI becomes a
                                // GlobalMeeting entry point.
                                UriReservationsRepository.RemoveReservation(db, modifiedMeeting.Id.ToString(), modifiedMeeting.VMRURI);
                                var vmrInfo = VmrPoolManager.GetAndAllocateUri(db, modifiedMeeting);
                                modifiedMeeting.VMRURI = vmrInfo.Uri;
                                modifiedMeeting.NumericVMRURI = vmrInfo.NumericUri;
                                modifiedMeeting.VMRPoolId = vmrInfo.VMRPoolId;
                                if (vmrInfo.IsPreProvisioned)
                                {
                                    modifiedMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(MeetingType.RealGlobalMeeting, vmrInfo.Uri);
                                }
                                else
                                {
                                    modifiedMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(MeetingType.GlobalMeeting, vmrInfo.Uri);
                                }
                                // Pins are overwritten only when the allocation returns a positive
                                // value; otherwise the previous pins stay.
                                if (vmrInfo.GuestPin > 0)
                                {
                                    modifiedMeeting.GuestPin = vmrInfo.GuestPin.ToString();
                                }
                                if (vmrInfo.HostPin > 0)
                                {
                                    modifiedMeeting.HostPin = vmrInfo.HostPin.ToString();
                                }
                                // The new URI, pool and pins are copied into the stored record.
                                // The core meeting is then saved with SaveAndDeleteRemoved.
                                ScheduledMeetingRepository.MergeUpsert(modifiedMeeting, x =>
                                {
                                    x.LastSyncGen = syncGeneration;
                                    x.VMRURI = modifiedMeeting.VMRURI;
                                    x.NumericVMRURI = modifiedMeeting.NumericVMRURI;
                                    x.VMRPoolId = modifiedMeeting.VMRPoolId;
                                    x.GuestPin = modifiedMeeting.GuestPin;
                                    x.HostPin = modifiedMeeting.HostPin;
                                }
                                );
                                Coremeetingrepository.SaveMeetingIgnoresMeetingentrpoints(modifiedMeeting.CoreMeeting, Appliance.Core.Library.Database.CoreMeetingRepositoryBase.RelateddeletelogicEnum.SaveAndDeleteRemoved);
                            }
                            else
                            {
                                // When the URI is still free, the same reservation is moved to the
                                // exception's new time window.
                                UriReservationsRepository.UpdateReservation(db, modifiedMeeting.Id.ToString(), modifiedMeeting.VMRURI, meetingOccurrence.starttime, meetingOccurrence.endtime);
                            }
                        }

                        // Only an exception that addOrUpdateMeeting reports as changed is tagged
                        // Update and returned, matched by id.
                        if (somethingChanged)
                        {
                            modifiedMeetingI.meeting.RecurringInfo.ChangeType = MeetingChangeTypeEnum.Update;
                            updatedMeetings.AddOrReplace(modifiedMeetingI, ScheduledMeeting.IdComparer);
                        }
                    }
                }
                //if URI is different from the last found URI
                if (!isSingleOccurrence)
                {
                    // Runs when the newly found video conference URI differs from the one stored
                    // for the series, and the occurrence carries a non-pool URI.
                    if (meetingOccurrence.Matchingresult?.MatchingResults_primary?.VideoconferenceUri != existingRecurringMeeting.FoundURI && meetingOccurrence.HasNonVmrPoolUri)
                    {
                        //find all meetings from before that are not exceptions
                        var excludedOccurrences = existingOccurrencesForThisMeeting.Where(x => x.meeting.cleanGlobalObjectId == existingRecurringMeeting.UniqueGlobalMeetingId.ToString() && x.meeting.MeetingVariant != MeetingVariantType.Modified).ToList();
                        var name = meetingOccurrence.subject ?? meetingOccurrence.organizer_firstname;
                        _logger.JalviviaInformation($"The found URI has changed from '{existingRecurringMeeting.FoundURI}' to '{meetingOccurrence.Matchingresult?.MatchingResults_primary?.VideoconferenceUri}' for meeting '{name} {meetingOccurrence.organizer_lastname}'. Propagating the all meeting occurences that are not exceptions ({excludedOccurrences.Count} instances)");
                        // The series URI is updated at once, so later occurrences in this loop
                        // carrying the same URI do not trigger propagation again.
                        existingRecurringMeeting.FoundURI = meetingOccurrence.Matchingresult?.MatchingResults_primary?.VideoconferenceUri;
                        foreach (var occurence in excludedOccurrences)
                        {
                            if (occurence.CoreMeeting != null)
                            {
                                // Each non-exception occurrence gets a new entry point built from
                                // the primary matching result. Occurrences without a core meeting
                                // are still returned as updated.
                                occurence.CoreMeeting.MeetingEntrypoint = new Appliance.Core.Library.Models.Core.MeetingEntrypoint(meetingOccurrence.Matchingresult.MatchingResults_primary);
                            }
                            updatedMeetings.AddOrReplace(occurence, ScheduledMeeting.IdComparer);
                        }
                    }
                }

                // Any matched stored occurrence with a null NativeID forces the series to be
                // recalculated.
                if (occurrencesOfMeeting.Any(x => x.meeting.NativeID == null))
                {
                    thereIsAChange = true;
                }
            }

            // The query is deferred, so it runs again for the count and again for the loop. Any
            // stored occurrence, exceptions included, that no incoming occurrence matches is
            // deleted.
            var deletedOccurrences = existingOccurrencesForThisMeeting.Where(x => !meetingOccurrences.Any(y => this.IsSameOccurrence(x.meeting, y)));
            if (deletedOccurrences.Any())
            {
                _logger.JalviviaInformation($"{deletedOccurrences.Count()} deleted occurences found for recurring meeting '{(meetingOccurrences[0].subject ?? meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname)}");
                foreach (var deletedOccurrence in deletedOccurrences)
                {
                    deleteMeeting(db, syncGeneration, deletedOccurrence, endpoint.Alias, out var dialInsFound, out bool somethingChanged);

                    // A deleted occurrence is reported as cancelled only when deleteMeeting
                    // reports a change and it is not already among the updated meetings.
                    if (updatedMeetings.Find(x => IsSameOccurrence(x.meeting, deletedOccurrence.meeting)) == null && somethingChanged)
                    {
                        cancelledMeetings.Add(deletedOccurrence);
                    }
                    // The endpoint is added at most once here, however many occurrences are
                    // deleted.
                    if (!forceUpdateEndpoints.Contains(endpoint))
                    {
                        forceUpdateEndpoints.Add(endpoint);
                    }
                }
            }
        }
        else
        {
            //adding new recurring meeting
            existingRecurringMeeting = new RecurringMeeting() { UniqueGlobalMeetingId = globalObjectId, RecurringInfo = new RecurringInfo(), FoundURI = meetingOccurrences[0].Matchingresult?.MatchingResults_primary?.VideoconferenceUri, GlobalVMRURI = "" };
            foreach (Meeting recurringMeeting in meetingOccurrences)
            {
                // Unlike the known-series branch, this loop does not skip empty master ids.
                if (!existingRecurringMeeting.RecurringMasterUniqueIds.Contains(recurringMeeting.RecurringInfo.Id))
                {
                    existingRecurringMeeting.RecurringMasterUniqueIds.Add(recurringMeeting.RecurringInfo.Id);
                }
            }
            //delete any single occurences that already exist for this series
            if (existingOccurrencesForThisMeeting.Count > 0)
            {
                _logger.JalviviaInformation(@$"Found {existingOccurrencesForThisMeeting.Count} existing single occurences for recurring meeting '{(meetingOccurrences[0].subject ?? meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname)}'. Deleting them and recalculating...");
                // Each stored occurrence loses its URI reservation and is deleted, with a flag
                // telling whether it has already started. The endpoint is added once per deletion,
                // so it can repeat in the list.
                foreach (var scheduledMeeting in existingOccurrencesForThisMeeting)
                {
                    UriReservationsRepository.RemoveReservation(db, scheduledMeeting.Id.ToString(), scheduledMeeting.VMRURI);
                    var isPastMeeting = scheduledMeeting.meeting.starttime < DateTime.UtcNow;
                    ScheduledMeetingRepository.Delete(db, scheduledMeeting.Id.ToString(), isPastMeeting);
                    forceUpdateEndpoints.Add(endpoint);
                }
            }
            // A new series is always tagged Add and always triggers the recalculation below.
            existingRecurringMeeting.RecurringInfo.ChangeType = MeetingChangeTypeEnum.Add;
            _logger.JalviviaInformation($"New recurring meeting added to cache '{(meetingOccurrences[0].subject ?? meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname)}')");
            thereIsAChange = true;
        }

        if (thereIsAChange)
        {
            _logger.JalviviaInformation($"Found {meetingOccurrences.Count} occurences for recurring meeting '{(meetingOccurrences[0].subject ?? meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname)}'. Recalculating...");

            string probableUri = "";
            int hostPin = 0;
            int guestPin = 0;
            // A shared pool URI is chosen only when the first occurrence has no non-pool URI.
            // Conditional VMR creation must then accept either the invitees or this endpoint alone
            // with the subject.
            if (!meetingOccurrences[0].HasNonVmrPoolUri)
            {
                var endpointParticipants = new List<string>();
                endpointParticipants.Add(endpoint.Alias);
                if (this.GetCurrentConfiguration().createVMRMeetingsConditional(meetingOccurrences[0].Invitees, meetingOccurrences[0].subject) || this.GetCurrentConfiguration().createVMRMeetingsConditional(endpointParticipants, meetingOccurrences[0].subject))
                {
                    // Every occurrence is upserted first, so the re-read below sees current
                    // participants when pool candidates are computed.
                    foreach (var re in meetingOccurrences)
                    {
                        var meetingObj = addOrUpdateMeeting(db, syncGeneration, re, endpoint, out bool dialInsFound, out bool dialoutFound, out bool somethingChanged, out bool additional_participants_detected, "");
                        if (somethingChanged && meetingObj is ScheduledMeeting sm)
                        {
                            updatedMeetings.AddOrReplace(sm, ScheduledMeeting.IdComparer);
                        }
                    }

                    // Reads the stored occurrences again after the upserts above.
                    var existingMeetings = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, globalObjectId);

                    //update vmr
                    VMRInfo vmrInfo = null;
                    // For a series that already has a pool: if the best candidate pool differs and
                    // CanChangeVmrPool allows a change, a URI suggestion is requested. A
                    // suggestion from a different pool either replaces the pool id, when the
                    // stored pool no longer matches its condition, or clears the global URI so a
                    // new one is chosen below.
                    if (!string.IsNullOrEmpty(existingRecurringMeeting.VmrPoolId))
                    {
                        //check if current global pool is still containing new participants. if not, remove global uri from existing recurring master
                        var poolCandidates = VmrPoolManager.GetVMRPoolCandidates(existingMeetings.ToArray());
                        var firstPoolCandidate = poolCandidates.FirstOrDefault();
                        if (firstPoolCandidate != null && existingRecurringMeeting.VmrPoolId != null && firstPoolCandidate.Id != existingRecurringMeeting.VmrPoolId && CanChangeVmrPool(existingMeetings))
                        {
                            vmrInfo = VmrPoolManager.GetUriSuggestion(db, existingMeetings.ToArray());
                            if (vmrInfo.VMRPoolId != existingRecurringMeeting.VmrPoolId)
                            {
                                if (VmrPoolManager.RecurringMeetingHasInvalidVMRPoolButMatchesOtherPool(vmrInfo.VMRPoolId, existingRecurringMeeting))
                                {
                                    //update the pool like normal with the new pool.the meeting was created wrongly with a pool that does not match the condition
                                    existingRecurringMeeting.VmrPoolId = vmrInfo.VMRPoolId;
                                }
                                else
                                {
                                    //only change the vmr uri if this is a global VMR, and the pool has changed
                                    existingRecurringMeeting.GlobalVMRURI = null;
                                }
                            }
                        }
                    }
                    // An existing global URI is kept together with its stored pins.
                    if (!string.IsNullOrWhiteSpace(existingRecurringMeeting.GlobalVMRURI))
                    {
                        probableUri = existingRecurringMeeting.GlobalVMRURI;
                        hostPin = existingRecurringMeeting.HostPin;
                        guestPin = existingRecurringMeeting.GuestPin;
                    }
                    else
                    {
                        try
                        {
                            // A suggestion already fetched by the pool check is reused. If the
                            // suggestion throws, probableUri stays empty and both pins stay zero.
                            if (vmrInfo == null)
                            {
                                vmrInfo = VmrPoolManager.GetUriSuggestion(db, existingMeetings.ToArray());
                            }
                            probableUri = vmrInfo.Uri;
                            hostPin = vmrInfo.HostPin;
                            guestPin = vmrInfo.GuestPin;
                            existingRecurringMeeting.VmrPoolId = vmrInfo.VMRPoolId;
                        }
                        catch (Exception)
                        {

                        }
                    }
                    // The URI and pins are written to the series only when a URI was actually
                    // chosen.
                    if (!string.IsNullOrEmpty(probableUri))
                    {
                        existingRecurringMeeting.GlobalVMRURI = probableUri;
                        existingRecurringMeeting.HostPin = hostPin;
                        existingRecurringMeeting.GuestPin = guestPin;
                    }
                }
            }
            // The default pins are generated once per call, so every occurrence handled below
            // receives the same pair.
            string defaultHostPin = Utility.Get8CharacterRandomString();
            string defaultGuestPin = Utility.Get8CharacterRandomString();

            foreach (Meeting meetingOccurrence in meetingOccurrences)
            {
                // Each occurrence goes through HandleMeeting with the chosen URI, which may be
                // empty, plus the pool id and pins. Its updated meetings are merged into the
                // result by id.
                var updatedMeetingsFromMeeting = HandleMeeting(db, syncGeneration, meetingOccurrence, endpoint, meetingOccurrence.NativeID, probableUri, existingRecurringMeeting.VmrPoolId, hostPin, guestPin, defaultHostPin, defaultGuestPin).updatedMeetings;
                foreach (var updatedMeetingForMeeting in updatedMeetingsFromMeeting)
                {
                    updatedMeetings.AddOrReplace(updatedMeetingForMeeting, ScheduledMeeting.IdComparer);
                }
            }
        }

        // The summary is rebuilt from the valid occurrences on every pass that reaches here,
        // whether or not a change was flagged.
        existingRecurringMeeting.RecurringInfo.Id = globalObjectId;
        // The occurrence count is the number of valid occurrences seen in this pass. For example,
        // three incoming with one invalid gives 2.
        existingRecurringMeeting.RecurringInfo.NumberOfOccurrences = meetingOccurrences.Count;
        existingRecurringMeeting.RecurringInfo.RecurrenceStartDate = meetingOccurrences.Min(x => x.RecurringInfo.RecurrenceStartDate);
        existingRecurringMeeting.RecurringInfo.RecurrenceEndDate = meetingOccurrences.Min(x => x.RecurringInfo.RecurrenceEndDate);
        // Start and End take the earliest occurrence's times. OriginalStart takes the earliest
        // original start across the occurrences.
        existingRecurringMeeting.RecurringInfo.Start = meetingOccurrences.Min(x => x.starttime);
        existingRecurringMeeting.RecurringInfo.End = meetingOccurrences.Min(x => x.endtime);
        existingRecurringMeeting.RecurringInfo.DurationMinutes = meetingOccurrences[0].RecurringInfo.DurationMinutes;
        existingRecurringMeeting.RecurringInfo.OriginalStart = meetingOccurrences.Min(x => x.RecurringInfo.OriginalStart);
        // The last occurrence's start is the latest start time among the valid occurrences.
        existingRecurringMeeting.RecurringInfo.LastOccurrenceOriginalStart = meetingOccurrences.Max(x => x.starttime);
        existingRecurringMeeting.MeetingTitle = meetingOccurrences[0].subject ?? meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname;
        // Stores the highest sequence number, which the next pass compares each occurrence against
        // to detect a newly added room.
        existingRecurringMeeting.AppointmentSequenceNumber = meetingOccurrences.Select(x => x.AppointmentSequenceNumber).Max();
        existingRecurringMeeting.RecurringInfo.RecurrencePattern = meetingOccurrences[0].RecurringInfo.RecurrencePattern;
        // Inserts or updates the series record, including its master ids, found URI, pool id and
        // pins set above.
        RecurringMeetingRepository.Upsert(db, existingRecurringMeeting);
    }
}
