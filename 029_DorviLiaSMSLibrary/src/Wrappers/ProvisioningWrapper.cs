/*
 * Drives VMR provisioning and deprovisioning for a scheduled meeting through the MCU manager
 * picked by the meeting's VMR pool, and writes the outcome back through
 * ScheduledMeetingRepository. Provision marks the meeting as in progress. For Google meetings it
 * may then move the meeting to another pool or URI when its current URI is taken, before asking
 * the MCU manager for a VMR. Its final save applies only while the stored VMRURI still matches.
 * Deprovision may send a message and wait, removes the VMR, and then deletes or updates the
 * record. Both methods guard admin notifications with per-meeting flags.
 */
using DorviLia.SMS.Library.Extensions;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using System;
using System.Linq;
using System.Threading;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;

namespace DorviLia.SMS.Library.Wrappers
{
    public class ProvisioningWrapper
    {
        private readonly Microsoft.Extensions.Logging.ILogger<ProvisioningWrapper> _logger;
        private ApplicationSettings appSettings;
        private IMCUIntegrationManager mcuIntegrationManager;
        private EmailWrapper Mailer;
        private readonly ScheduledMeetingRepository scheduledMeetingRepository;
        private readonly VMRPoolManager vmrPoolManager;
        private readonly IDbConnectionFactory dbConnectionFactory;
        private readonly IUriReservationsRepository uriReservationsRepository;
        private readonly NotificationManager _notificationManager;

        public ProvisioningWrapper(Microsoft.Extensions.Logging.ILogger<ProvisioningWrapper> logger, ApplicationSettings appsettings,
            IMCUIntegrationManager mcuIntegrationManager, EmailWrapper mailer,
            ScheduledMeetingRepository scheduledMeetingRepository, VMRPoolManager vmrPoolManager,
            IDbConnectionFactory dbConnectionFactory,
            IUriReservationsRepository uriReservationsRepository, NotificationManager notificationManager)
        {
            _logger = logger;
            appSettings = appsettings;
            this.mcuIntegrationManager = mcuIntegrationManager;
            this.Mailer = mailer;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            this.vmrPoolManager = vmrPoolManager;
            this.dbConnectionFactory = dbConnectionFactory;
            this.uriReservationsRepository = uriReservationsRepository;
            _notificationManager = notificationManager;
        }

        public void Provision(ScheduledMeeting meeting)
        {
            // The outer try catches failures from the final save and from the notification path in
            // the inner catch, and only logs them, so Provision does not rethrow.
            try
            {

                // Declared before the inner try so the catch can name the meeting; it is still
                // empty if the first MergeUpsert throws.
                var meetingTitle = "";
                try
                {
                    //NOTE: 2025-04-09: Changing this to MergeUpsert from standard Update to avoid concurrency issues where the meeting object is outdated
                    scheduledMeetingRepository.MergeUpsert(meeting, x => x.VMRProvisioningInProgress = true);

                    meetingTitle = meeting.MeetingTitle;
                    _logger.JalviviaInformation($"Provisioning VMR for meeting '{meetingTitle}' with URI '{meeting.URI}'.");

                    //NOTE: Sorry for the stupidly inefficient but relatively simple way of doing Google VMR provisioning with URI switching.
                    if (meeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Googlemeeting)
                    {
                        // One connection serves the suggestion lookup, the availability check and
                        // both reservation changes.
                        using (IDbConnection db = dbConnectionFactory.GetDbConnection())
                        {
                            // The suggestion is computed for this single meeting and supplies the
                            // pool id, URI and numeric URI used below.
                            var uriSuggestions = vmrPoolManager.GetUriSuggestion(db, new[] { meeting });

                            //There's no standard way so far of detecting if the Appliance had an outdated VMR Pool mapping, so we need to look at the meeting
                            //details to determine if we need to force a different VMR Pool mapping here...
                            if (uriSuggestions.VMRPoolId != meeting.VMRPoolId && //Google is allocating URIs from a different VMR Pool
                                vmrPoolManager.MeetingHasInvalidVMRPoolButMatchesOtherPool(uriSuggestions.VMRPoolId, new[] { meeting }))
                            {
                                // Changes only the in-memory meeting here, but GetMCUForVmrPool
                                // further down uses this pool to choose the MCU manager.
                                meeting.VMRPoolId = uriSuggestions.VMRPoolId;
                            }

                            // Checks whether the current VMRURI is free for this meeting id
                            // between its start and end time; the URI switch runs only when it is
                            // not.
                            if (!vmrPoolManager.IsUriAvailable(db, meeting.Id.ToString(), meeting.VMRURI, meeting.meeting.starttime, meeting.meeting.endtime))
                            {
                                //This might be tricky since old database records will be removed in Joinsite after an arbitrary amount of time...

                                //Fix for SYN-3530 or perhaps better. Now it will perform a Add/Remove - delete of URIReservation and SMM and add of URIReservation.
                                var oldUri = meeting.VMRURI;
                                // The old reservation is released and the suggested URI reserved
                                // before the meeting row is touched, so the new URI is already
                                // reserved when the row points to it.
                                uriReservationsRepository.RemoveReservation(db, meeting.Id.ToString(), oldUri);
                                uriReservationsRepository.AddReservation(db, meeting.Id.ToString(), uriSuggestions.Uri, meeting.meeting.starttime, meeting.meeting.endtime);

                                // Conditional save: the predicate requires the stored VMRURI to
                                // still equal oldUri. A false result means the stored row no
                                // longer has the old URI.
                                if (!scheduledMeetingRepository.TryMergeUpsert(meeting, x =>
                                    {
                                        x.VMRURI = uriSuggestions.Uri;
                                        x.NumericVMRURI = uriSuggestions.NumericUri;
                                        x.VMRPoolId = uriSuggestions.VMRPoolId;
                                    }, x => x.VMRURI == oldUri))
                                {
                                    // The new URI reserved just above is released again, and the
                                    // meeting is reloaded so provisioning continues with the
                                    // stored values.
                                    uriReservationsRepository.RemoveReservation(db, meeting.Id.ToString(), uriSuggestions.Uri);

                                    var updatedMeeting = scheduledMeetingRepository.Get(meeting.Id.ToString());
                                    // If the meeting row no longer exists, returns before
                                    // provisioning and before the final save; disposing the using
                                    // block still closes the connection.
                                    if (updatedMeeting == null) return;

                                    // Overwrites the caller's meeting object with the reloaded
                                    // values, so the MCU call below uses them.
                                    meeting.CopyPropertiesFrom(updatedMeeting);
                                }
                                else
                                {
                                    // On a successful switch the change is logged at error level,
                                    // and dial-in information is sent again with the second
                                    // argument set to true.
                                    _logger.JalviviaError($"The URI '{oldUri}' is not available for the meeting anymore. Updating URI: VMRURI '{meeting.VMRURI}', NumericVMRURI '{meeting.NumericVMRURI}', URI '{meeting.URI}', FoundURI '{meeting.meeting.Matchingresult?.MatchingResults_primary?.VideoconferenceUri}', MeetingType '{meeting.BasicMeetingType}', HasNonVmrPoolUri '{meeting.meeting.HasNonVmrPoolUri}'");
                                    Mailer.SendDialinInfo(meeting, true);
                                }

                            }
                        }
                    }

                    string errorMessage = "";
                    // ProvisionVMR returns the VMR id, and its out string is stored in VMRName
                    // whatever the call writes there.
                    string vmrUniqueId = mcuIntegrationManager.GetMCUManager(appSettings.GetMCUForVmrPool(meeting.VMRPoolId)).ProvisionVMR(meeting, out errorMessage);
                    meeting.VMRUniqueId = vmrUniqueId;
                    meeting.VMRName = errorMessage;
                    // An empty id counts as failure. The admin is notified once per meeting,
                    // guarded by ProvisioningErrorMessageSentToAdmin, which the final save
                    // persists.
                    if (vmrUniqueId == "")
                    {
                        if (!meeting.ProvisioningErrorMessageSentToAdmin)
                        {
                            _logger.JalviviaInformation($"Could not provision VMR for meeting {meetingTitle}. Please check the log for details.");
                            _notificationManager.notifyAdmin(NotificationTypes.ProvisioningError, $"Could not provision VMR for meeting {meetingTitle} (Organiser is {meeting.meeting.organizer_email}). Please check the log for details.");
                            meeting.ProvisioningErrorMessageSentToAdmin = true;
                        }
                    }
                    else
                    {
                        // "-1" is handled as neither failure nor success: no notification is sent
                        // and no provisioned flags change.
                        if (vmrUniqueId != "-1")
                        {
                            _logger.JalviviaInformation($"VMR with ID {vmrUniqueId} provisioned successfully for meeting '{meetingTitle}'.");
                            meeting.VMRProvisioned = true;
                            meeting.VMRDeProvisioned = false;
                            // The timestamp is taken in UTC.
                            meeting.VMRProvisionedTimestamp = DateTime.UtcNow;
                        }
                    }

                    // Cleared both here and in the catch, so the final save always writes
                    // in-progress as false unless that save itself fails.
                    meeting.VMRProvisioningInProgress = false;
                }
                catch (Exception)
                {
                    // Any exception in the block above ends up here, including one from the first
                    // MergeUpsert, so the title in the message may be empty.
                    if (!meeting.ProvisioningErrorMessageSentToAdmin)
                    {
                        _logger.JalviviaError($"Could not provision VMR for meeting {meetingTitle}. Please check the log for details.");

                        _notificationManager.notifyAdmin(NotificationTypes.ProvisioningError, $"Could not provision VMR for meeting {meetingTitle} (Organiser is {meeting.meeting.organizer_email}). Please check the log for details.");
                        meeting.ProvisioningErrorMessageSentToAdmin = true;
                    }
                    meeting.VMRProvisioningInProgress = false;
                }

                // Save the updated meeting to the database
                scheduledMeetingRepository.TryMergeUpsert(meeting, x =>
                {
                    // Copies only provisioning state, error flags, secrets and pins from the
                    // meeting object; URI, pool and meeting details are not written by this save.
                    x.VMRProvisioned = meeting.VMRProvisioned;
                    x.VMRDeProvisioned = meeting.VMRDeProvisioned;
                    x.VMRProvisionedTimestamp = meeting.VMRProvisionedTimestamp;
                    x.VMRProvisioningInProgress = meeting.VMRProvisioningInProgress;

                    x.VMRUniqueId = meeting.VMRUniqueId;
                    x.VMRMetadata = meeting.VMRMetadata;
                    x.VMRName = meeting.VMRName;

                    x.DoNotProvisionVMR = meeting.DoNotProvisionVMR;

                    x.ProvisioningErrorMessageSentToAdmin = meeting.ProvisioningErrorMessageSentToAdmin;
                    x.DeProvisioningErrorMessageSentToAdmin = meeting.DeProvisioningErrorMessageSentToAdmin;

                    // Secrets and pins are written exactly as they stand on the meeting object at
                    // this point.
                    x.HostSecret = meeting.HostSecret;
                    x.GuestSecret = meeting.GuestSecret;
                    x.HostPin = meeting.HostPin;
                    x.GuestPin = meeting.GuestPin;
                },
                // During an Appliance upgrade on Kubernetes... there could be two pods simultaneously running with the same meeting data
                // Therefore, we need to exclude saving further data if this appliance is not the current owner of this meeting data
                // Using the URI as criteria, since the meetingID could have multiple entries on when there's a URI collision
                x => x.VMRURI == meeting.VMRURI);
            }
            catch (Exception e)
            {
                // Failures of the final save end here and are only logged; no admin notification
                // is sent for them.
                _logger.JalviviaError(e, "Provision-outer");
            }
        }

        public void Deprovision(ScheduledMeeting meeting)
        {
            // Declared before the try so the catch can use it; it is still empty if GetMCUManager
            // throws before the title is built.
            var meetingTitle = "";
            try
            {
                var mcuManager = mcuIntegrationManager.GetMCUManager(appSettings.GetMCUForVmrPool(meeting.VMRPoolId));
                // A null or empty subject falls back to the organizer's first and last name joined
                // by a space, e.g. "A" and "B" give "A B".
                if (string.IsNullOrEmpty(meeting.meeting.subject))
                {
                    meetingTitle = meeting.meeting.organizer_firstname + " " +
                                   meeting.meeting.organizer_lastname;
                }
                else
                {
                    meetingTitle = meeting.meeting.subject;
                }

                // The cancellation message and the wait happen only when the meeting has no
                // participants and the end warning is enabled.
                if (meeting.participants.Count == 0 && appSettings.ConferenceEndWarningEnabled)
                {
                    //sends a 60 second warning before the conference ends
                    mcuManager.sendMessage(meeting, appSettings.ConferenceCancelledMessage);

                    _logger.JalviviaInformation($"Deprovisioning VMR for meeting '{meetingTitle}' in 60 seconds.");

                    if (appSettings.ConferenceEndWarningDurationSeconds < 60)
                    {
                        // Blocks the calling thread for the part of 60 seconds not covered by the
                        // configured duration. For example, 20 seconds configured gives 40,000 ms,
                        // and 60 or more gives no wait.
                        Thread.Sleep(((60 * 1000) - (appSettings.ConferenceEndWarningDurationSeconds * 1000)));
                    }
                }

                _logger.JalviviaInformation($"Deprovisioning VMR for meeting '{meetingTitle}'.");
                // The bool from DeprovisionVMR decides what follows. On false, VMRProvisioned
                // keeps its value and only a warning is logged.
                meeting.VMRDeProvisioned = mcuManager.DeprovisionVMR(meeting);
                if (meeting.VMRDeProvisioned)
                {
                    meeting.VMRProvisioned = false;
                    _logger.JalviviaInformation($"VMR for meeting '{meetingTitle}' successfully deprovisioned.");

                    //Delete Conference
                    if (meeting.participants.Count == 0)
                    {
                        // The meeting counts as past once its start time is earlier than UtcNow,
                        // and Delete receives that flag.
                        bool isPast = meeting.meeting.starttime < DateTime.UtcNow;
                        scheduledMeetingRepository.Delete(meeting.Id.ToString(), isPast);
                    }
                    else
                    {
                        // When participants remain, the row is kept and only the two VMR flags are
                        // merged into it.
                        scheduledMeetingRepository.MergeUpsert(meeting, x =>
                        {
                            x.VMRDeProvisioned = true;
                            x.VMRProvisioned = false;
                        });
                    }
                }
                else
                {
                    _logger.JalviviaWarning($"VMR for meeting '{meetingTitle}', failed during deprovisioning.");
                }
            }
            catch (Exception)
            {
                // The admin is notified only while the flag is unset. A failure to save the flag
                // is swallowed, so Deprovision does not throw from here, and a later failure can
                // notify again.
                if (!meeting.DeProvisioningErrorMessageSentToAdmin)
                {
                    _logger.JalviviaError($"Could not deprovision VMR for meeting {meetingTitle}. Please check the log for details.");
                    _notificationManager.notifyAdmin(NotificationTypes.DeProvisioningError, $"Could not deprovision VMR for meeting {meetingTitle} (Organiser is {meeting.meeting.organizer_email}). Please check the log for details.");

                    try
                    {
                        scheduledMeetingRepository.MergeUpsert(meeting, x =>
                        {
                            x.DeProvisioningErrorMessageSentToAdmin = true;
                        });
                    }
                    catch { }
                }
            }
        }
        
    }
}
