/*
 * Creates, dials into, monitors and removes virtual meeting rooms (VMRs) on a conferencing server
 * for scheduled meetings, using the server's HTTP admin and client APIs. Each public operation
 * picks the server from the meeting's VMR pool through applicationSettings. It builds an optional
 * web proxy from the same settings, decrypts stored passwords, and calls WebRequestHelper with
 * JSON bodies serialized by Json.NET. ProvisionVMR finds a free conference name, creates the room
 * and stores its numeric id on the meeting; DeprovisionVMR disconnects participants and deletes
 * the room by that id. Dialout and GetParticipantStatus place and track outgoing calls, using
 * location names cached per server in a shared dictionary. sendMessage posts an end-of-meeting
 * warning as chat text, overlay text, or both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Threading;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Models;
using DorviLia.SMS.Library.Models;
using DorviLia.Core.Library.Log.ModernLog;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Net;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Implements IMCUManager. Nearly every method catches its own exceptions, logs them and
    /// returns a sentinel value (false, "", Aborted). The exceptions are ProvisionVMR and
    /// getPexipLocations, which rethrow, and PopulateLocations, which lets them pass through.
    /// </summary>
    public class PexipIntegrationManager : IMCUManager
    {
        /// <summary>
        /// Starts as a no-op logger so the field is never null, then the constructor replaces it
        /// with the injected logger.
        /// </summary>
        private readonly ILogger<PexipIntegrationManager> _log = NullLoggerFactory.Instance.CreateLogger<PexipIntegrationManager>();
        /// <summary>
        /// Maps an MCU config Id to the location names read from that server. PopulateLocations
        /// writes it; verifyPexipLocations and Dialout read it. A concurrent dictionary lets a
        /// repopulation run while another call reads it.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> pexipLocations = new ConcurrentDictionary<string, List<string>>();
        /// <summary>
        /// Set only after PopulateLocations finishes every server. If one fetch throws, it stays
        /// false and the next Dialout tries the whole population again.
        /// </summary>
        private bool pexipLocationsPopulated = false;
        public ApplicationSettings applicationSettings { get; set; }

        /// <summary>
        /// Both arguments are kept as given; applicationSettings stays publicly settable, and every
        /// call reads it afresh.
        /// </summary>
        public PexipIntegrationManager(ILogger<PexipIntegrationManager> log, ApplicationSettings applicationSettings)
        {
            _log = log;
            this.applicationSettings = applicationSettings;
        }

        /// <summary>
        /// Check if Conference name is available.
        /// </summary>
        private bool VMRExists(MCUConfig mcu, string Name)
        {
            // Any failure, including a network or parse error, returns false, so ProvisionVMR's
            // name loop treats the name as free and goes on to create it.
            try
            {
                // With ProxyServerConnectMCU off this stays an empty WebProxy. With it on, it
                // points at "address:port" and gets credentials only when a proxy username is set,
                // using the decrypted stored password.
                WebProxy proxy = new WebProxy();
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }
                // Queries the conference list filtered by name. The name is inserted into the
                // query string as given.
                var vmr = WebRequestHelper.ExecuteGET(String.Format("{0}/api/admin/configuration/v1/conference/?name={1}", mcu.Hostname, Name),
                                                      mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, _log);
                // Lowercases the body and looks for the exact text "total_count": 0 with one
                // space. Any other body, including a nonzero count or different spacing, counts as
                // "exists".
                return !vmr.ToLower().Contains("\"total_count\": 0");
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                return false;
            }
        }

        /// <summary>
        /// Returns the new conference's numeric id as a string. It returns "" when the server gives
        /// no usable Location header, and "-1" when an IVR meeting lacks a conference id. vmrName
        /// is set once a free name is found, even if creation later fails. Exceptions are logged
        /// and rethrown.
        /// </summary>
        public string ProvisionVMR(ScheduledMeeting scheduledMeeting, out string vmrName)
        {
            string vmrUniqueID = "";

            vmrName = ""; // default in case we fail to create a vmr

            // Start time used only for the duration logged at the end.
            var stopWatch = DateTime.UtcNow;
            var nameToCreate = "";

            string imagedName = "";
            // The MCU is resolved before the try block, from the meeting's VMRPoolId.
            MCUConfig pexipConfig = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);
            try
            {
                //-----------------------
                string conferenceNameMask = "{0} - {1} {2} - {3}";
                // Format is "subject - first last - id". For example, subject "Sync" by Ann Lee
                // with URI "123@x" gives "Sync - Ann Lee - 123@x". A blank subject becomes
                // "Meeting". Pool meetings use the URI; others use the core meeting's video
                // conference id, which renders empty if null.
                imagedName = string.Format(conferenceNameMask, string.IsNullOrWhiteSpace(scheduledMeeting.meeting.subject) ? "Meeting" : scheduledMeeting.meeting.subject, scheduledMeeting.meeting.organizer_firstname, scheduledMeeting.meeting.organizer_lastname, scheduledMeeting.IsVmrPoolMeeting ? scheduledMeeting.URI : scheduledMeeting.CoreMeeting?.MeetingEntrypoint?.VideoConferenceId);

                // Cuts the base name to 240 characters. The " - n" suffix added below can push the
                // final name a few characters past that.
                if (imagedName.Length > 240)
                {
                    imagedName = imagedName.Substring(0, 240);
                }

                nameToCreate = imagedName;

                // The suffix always derives from the truncated base name, not from the previous
                // attempt. So "Sync" becomes "Sync - 1", then "Sync - 2", never "Sync - 1 - 2".
                int iNameIncrement = 1;
                // If VMR already exist, add a integer and try again.
                while (VMRExists(pexipConfig, nameToCreate))
                {
                    var origName = nameToCreate;
                    nameToCreate = $"{imagedName} - {iNameIncrement}";

                    _log.JalviviaWarning($"Conference name: {origName} existed, trying again with {nameToCreate}.");

                    iNameIncrement++;
                }

                // Out value is set here, before any creation request, so callers see the chosen
                // name even if the POST later fails.
                vmrName = nameToCreate;

                // The pool is null when it is missing or is not a OneTimeVMRPool; then only the
                // meeting type can clear the pins.
                var pexipVMRPool = applicationSettings.VMRPools.Find(vmrp => vmrp.Id == scheduledMeeting.VMRPoolId) as OneTimeVMRPool;
                // && binds tighter than ||. Pins are cleared when the pool exists with host pins
                // disabled, or when the meeting type is SKYPETEL_NO regardless of pool.
                if (pexipVMRPool != null && !pexipVMRPool.GenerateHostPins || scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.SKYPETEL_NO)
                {
                    scheduledMeeting.HostPin = null;
                    scheduledMeeting.GuestPin = null;
                }

                // Guest pin alone is cleared when the pool disables guest pins but the host pin
                // was kept.
                if (pexipVMRPool != null && !pexipVMRPool.GenerateGuestPins)
                {
                    scheduledMeeting.GuestPin = null;
                }

                // Create new vmr.
                VMRDefinition vmrDefinition = new VMRDefinition();
                // Same pool lookup as above. It decides whether participant labels are enabled on
                // the room and later in sendMessage's layout reset.
                var vmrp = applicationSettings.VMRPools.Find(vmrp => scheduledMeeting.VMRPoolId == vmrp.Id) as OneTimeVMRPool;
                bool allowPartipiantLabels = false;
                if (vmrp != null && vmrp.ParticipantLabels)
                {
                    allowPartipiantLabels = true;
                }

                // IVR branch: needs a configured IVR resource account, the SKYPETEL_NO meeting
                // type, and that account among the room participants, compared case-insensitively.
                // All other meetings take the normal branch below.
                if (!String.IsNullOrWhiteSpace(applicationSettings.ivrResourceAccount) && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.SKYPETEL_NO &&
                   scheduledMeeting.GetMeetingRoomParticipants(applicationSettings).Any(x => x.EmailAddress.EqualsIgnoreCase(applicationSettings.ivrResourceAccount)))
                {
                    // We want to provision Skype IVR
                    MeetingEntrypoint entrypoint = scheduledMeeting.CoreMeeting?.MeetingEntrypoint;
                    // Returns "-1" rather than "", so callers can tell a missing conference id
                    // apart from a failed creation.
                    if (String.IsNullOrWhiteSpace(entrypoint?.VideoConferenceId))
                    {
                        _log.JalviviaError($"Provisioning of Skype IVR VMR for meeting '{scheduledMeeting.MeetingTitle}' failed becaused the conference Id was missing");
                        return "-1";
                    }

                    _log.JalviviaInformation($"Provisioning Skype IVR VMR for meeting '{scheduledMeeting.MeetingTitle}' with URI '{entrypoint.VideoConferenceId}'.");

                    // Second constructor argument is the entry point's additional data value
                    // instead of the name, and both pins are null.
                    vmrDefinition = new VMRDefinition(nameToCreate, entrypoint.GetAdditionalDataValue("SkypeGRUU"), null, null, allowPartipiantLabels);
                    vmrDefinition.allow_guests = false; // can never have guests
                    // Setting a tag here keeps the CdrTag default below from being applied to IVR
                    // rooms. The time uses the sortable UTC "u" format.
                    vmrDefinition.tag = $"SMS-IVR-GW@{DateTime.UtcNow.ToString("u")} by {scheduledMeeting.meeting.organizer_email}";
                    vmrDefinition.primary_owner_email_address = scheduledMeeting.meeting.organizer_email; // So it can be managed through the VMR Portal as well
                    // Set aliases
                    vmrDefinition.aliases.Add(new VMRDefinition.Alias(entrypoint.VideoConferenceId));
                    // A second alias qualified with the configured IVR domain is added only when
                    // that domain is set.
                    if (!string.IsNullOrWhiteSpace(applicationSettings.ivrDomain))
                    {
                        vmrDefinition.aliases.Add(new VMRDefinition.Alias($"{entrypoint.VideoConferenceId}@{applicationSettings.ivrDomain}"));
                    }
                }
                else
                {
                    // Takes the digits directly before the first "@" in VMRURI; "123456@host"
                    // gives "123456". With no such digits, Regex.Match yields an empty Value, so
                    // the numeric alias becomes "". A null VMRURI throws and goes to the catch.
                    scheduledMeeting.NumericVMRURI = Regex.Match(scheduledMeeting.VMRURI, @"\d+@").Value.TrimEnd('@');
                    vmrDefinition = new VMRDefinition(nameToCreate, nameToCreate, scheduledMeeting.HostPin, scheduledMeeting.GuestPin, allowPartipiantLabels);
                    // Guests are admitted only when a host pin exists, so a room with no host pin
                    // is host-only.
                    vmrDefinition.allow_guests = !String.IsNullOrWhiteSpace(scheduledMeeting.HostPin);
                    vmrDefinition.primary_owner_email_address = scheduledMeeting.meeting.organizer_email; // So it can be managed through the VMR Portal as well
                    vmrDefinition.aliases.Add(new VMRDefinition.Alias(scheduledMeeting.VMRURI));
                    vmrDefinition.aliases.Add(new VMRDefinition.Alias(scheduledMeeting.NumericVMRURI));

                    // URIs in this meeting domain get an extra numeric alias in a sibling domain
                    // as well.
                    if (scheduledMeeting.URI.Contains("@meetings.example"))
                    {
                        // Add @no alias
                        vmrDefinition.aliases.Add(new VMRDefinition.Alias($"{scheduledMeeting.NumericVMRURI}@meetings-no.example"));
                    }
                }

                // add standard tag, either what has been set on the meeting by the api service or the default one from the lync/skype connector
                if (String.IsNullOrEmpty(vmrDefinition.tag) && !string.IsNullOrEmpty(applicationSettings.CdrTag))
                {
                    // Only applied when no tag was set above and CdrTag is non-empty.
                    vmrDefinition.tag = applicationSettings.CdrTag;
                    if (vmrDefinition.tag.Length > 100)
                    {
                        // Remove(100) keeps the first 100 characters; a 130-character CdrTag is
                        // stored as its first 100.
                        vmrDefinition.tag = vmrDefinition.tag.Remove(100); // Max length of tag is 100
                    }
                }

                // Serialized only after all pin, alias and tag changes, so later edits to
                // vmrDefinition would not be sent.
                string vmrString = JsonConvert.SerializeObject(vmrDefinition);

                string postUrl = string.Format("{0}/api/admin/configuration/v1/conference/", pexipConfig.Hostname);

                // Same proxy construction as in VMRExists, rebuilt for the creation call.
                WebProxy proxy = new WebProxy();
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }
                string responseContent = "";
                // Create VMR.
                string location = WebRequestHelper.ExecutePOST(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), vmrString, out responseContent, proxy, _log).Headers["Location"];

                // Missing Location header returns "" without throwing; vmrName is still set.
                if (String.IsNullOrWhiteSpace(location))
                {
                    return "";
                }

                // Strips one trailing slash so the id is the last path segment;
                // ".../conference/42/" becomes ".../conference/42".
                if (location.Last().ToString() == "/")
                {
                    location = location.Substring(0, location.Length - 1);
                }

                string[] parts = location.Split("/".ToArray());

                if (parts.Length == 0)
                {
                    return "";
                }

                int intVal = 0;
                // The last segment must parse as an int; "42" passes, while a non-numeric tail
                // returns "".
                if (!int.TryParse(parts[parts.Length - 1], out intVal))
                {
                    return "";
                }

                // The id is kept as text on the meeting; DeprovisionVMR parses it back to find the
                // room to delete.
                vmrUniqueID = parts[parts.Length - 1];
                scheduledMeeting.VMRUniqueId = vmrUniqueID;
                _log.JalviviaDebug($"Provisioning Pexip VMR for \"{scheduledMeeting.MeetingTitle}\" {(DateTime.UtcNow - stopWatch).TotalMilliseconds}ms");
                return vmrUniqueID;
            }
            catch (Exception ex2)
            {
                _log.JalviviaError(ex2, null);
                // Unlike the other public methods, creation failures reach the caller after
                // logging.
                throw;
            }
        }

        /// <summary>
        /// Returns true even when some disconnects fail or the meeting had no numeric VMR id. It
        /// returns false only when something outside the inner try blocks throws.
        /// </summary>
        public bool DeprovisionVMR(ScheduledMeeting meeting)
        {
            try
            {
                // Get all participants on the conference.
                bool allcalldisconnected = false;
                bool bResult = false;

                WebProxy proxy = new WebProxy();
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }

                // Uses the MCU of the meeting's pool, so the pool must still resolve to the server
                // that holds the room.
                MCUConfig pexipConfig = applicationSettings.GetMCUForVmrPool(meeting.VMRPoolId);

                //-----------------------
                // disconnect active calls
                //-----------------------
                try
                {
                    // Lists active participants by the conference name stored in VMRName, not by
                    // the numeric id.
                    var activeCalls = JsonConvert.DeserializeObject<ConferenceParticipantsList>(
                        WebRequestHelper.ExecuteGET(String.Format("{0}/api/admin/status/v1/participant/?conference={1}", pexipConfig.Hostname, meeting.VMRName),
                                                    pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), proxy, _log));

                    // print all call names
                    var gotink = "";
                    // Builds a single "name (alias), " list for one log entry before any
                    // disconnect is attempted.
                    foreach (var o in activeCalls.objects)
                    {
                        gotink += string.Concat(o.display_name, " (", o.participant_alias, "), ");
                    }

                    _log.JalviviaInformation(string.Format("Participants to disconnect: {0}", gotink));

                    // Each disconnect has its own try, so one failed participant is logged and the
                    // loop continues with the rest.
                    foreach (var p in activeCalls.objects)
                    {
                        try
                        {
                            string postUrl = string.Format("{0}/api/admin/command/v1/participant/disconnect/", pexipConfig.Hostname);
                            // Disconnect body carries the participant id from the status listing.
                            string postContent = JsonConvert.SerializeObject(new ConferenceDisconnect(p.id));
                            string responseContent = "";
                            WebRequestHelper.ExecutePOST(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), postContent, out responseContent, proxy, _log);

                            _log.JalviviaInformation(string.Format("Participants '{0}' disconnected.", p.display_name));
                        }
                        catch (Exception ex2)
                        {
                            _log.JalviviaWarning($"Could not disconnect participant: {p.display_name}, from: {meeting.VMRName}");
                            _log.JalviviaError(ex2, null);
                            allcalldisconnected = false;
                        }
                    }
                    allcalldisconnected = true;
                }
                catch (Exception ex)
                {
                    _log.JalviviaWarning($"Could not get active calls from: {meeting.VMRName}");
                    _log.JalviviaError(ex, null);
                    allcalldisconnected = false;
                }

                // Deletion goes ahead even when calls could not be listed or disconnected.
                if (!allcalldisconnected)
                {
                    _log.JalviviaWarning($"Some participants might still be in the conference, but continue to deprovision vmr: {meeting.VMRName}");
                }

                // Deprovition VMR from pexip.
                int vmrID = 0;
                // A missing or non-numeric id leaves vmrID at 0, and so does the text "0".
                if (!int.TryParse(meeting.VMRUniqueId, out vmrID))
                {
                    vmrID = 0; // cannot destroy VMR for this meeting since if does not have a numeric id.
                }

                // Only positive ids are deleted; 0 or negative ids go to the else branch and are
                // only logged.
                if (vmrID > 0)
                {
                    string vmrUrl = string.Format("{0}/api/admin/configuration/v1/conference/{1}/", pexipConfig.Hostname, meeting.VMRUniqueId);
                    try
                    {
                        // A failure whose message contains "404" is swallowed, so a room that is
                        // already gone still counts as removed. Any other failure reaches the
                        // outer catch and returns false.
                        WebRequestHelper.ExecuteDELETE(vmrUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), proxy, _log);
                    }
                    catch (Exception vex) when (vex.Message.Contains("404"))
                    {
                    }
                    bResult = true;
                }
                else
                {
                    // Reported as success so callers treat the meeting as done, while the log
                    // records why nothing was deleted.
                    bResult = true; // we did not want to delete VMR for this meeting because it was not a vmr for that meeting
                    _log.JalviviaError(new Exception("vmrId not a numeric, cannot deprovision VMR (vmrId='" + meeting.VMRUniqueId + "')"), null);
                }

                return bResult;
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                return false;
            }
        }

        /// <summary>
        /// Populates the location cache from all configured Pexip conferencing servers
        /// </summary>
        public void PopulateLocations()
        {
            // Populate all pexip locations
            foreach (MCUConfig pexipConfig in applicationSettings.GetAllMCUs().Where(x => x.MCUType == MCUType.Pexip))
            {
                // Overwrites the entry for this server's Id. getPexipLocations rethrows, so one
                // unreachable server stops the loop and leaves the flag unset.
                pexipLocations[pexipConfig.Id] = getPexipLocations(pexipConfig);
            }

            pexipLocationsPopulated = true;
        }

        /// <summary>
        /// Returns true when every checked video system location is known, and false when any is
        /// unknown or an error occurs. errorMessage gathers one "&lt;br&gt;"-ended line per unknown
        /// location.
        /// </summary>
        public bool verifyPexipLocations(List<Endpoint> endpoints, out string errorMessage)
        {
            errorMessage = "";
            // Here bResult means "an unknown location was found", and is inverted into the return
            // value below.
            bool bResult = false;
            try
            {
                // Checks against the union of all servers' cached locations, not the endpoint's
                // own server. With an empty or unfilled cache, every non-empty location is
                // reported.
                List<string> pexipLocationList = pexipLocations.Values.SelectMany(x => x).Distinct().ToList<string>();

                // Resource accounts, join-by-id calendars and demo endpoints are skipped.
                foreach (Endpoint endpoint in endpoints.Where(x => !x.isIVRresourcesAccount && !x.isOneTimeVMRresourcesAccount && !x.isJoinByIdCalendar && x.DemoSettings == null)) // Do not include Pexip resources account for the demo meetings, they can dial in with their own ways
                {
                    // Only video systems that are not OBTP and have a dial-out URI are checked.
                    var videosystems = endpoint.VideoSystems.Where(x => !x.obtp && !String.IsNullOrEmpty(x.DialOutURI));

                    foreach (var videosystem in videosystems)
                    {
                        // An empty location is never reported, since Dialout falls back to a
                        // default for it.
                        if (!String.IsNullOrEmpty(videosystem.Location))
                        {
                            if (!pexipLocationList.Contains(videosystem.Location))
                            {
                                errorMessage += $"The chosen location \"{videosystem.Location}\" for video System in room: {endpoint.Name} ({endpoint.Alias}) with dial-out URI \"{videosystem.DialOutURI}\" no longer exists on the Pexip MCU<br>";
                                bResult = true;
                            }
                        }
                    }
                }

                if (bResult == true)
                {
                    return false;   // Found illegal Pexip locations
                }

                return true; // All pexip locations okay
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                return false;
            }
        }

        /// <summary>
        /// Disconnects one dialed-out call by its stored DialOutUniqueId. Returns true once the
        /// POST returns without throwing, and false after logging any exception.
        /// </summary>
        public bool disconnectCall(ScheduledMeeting scheduledMeeting, ScheduledParticipant scheduledParticipant, ParticipantDialInfo dialInfo)
        {
            try
            {
                WebProxy proxy = new WebProxy();
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }

                // The server comes from the meeting's pool, so it must be the same server the call
                // was placed on.
                MCUConfig pexipConfig = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);
                string postUrl = string.Format("{0}/api/admin/command/v1/participant/disconnect/", pexipConfig.Hostname);
                string postContent = JsonConvert.SerializeObject(new ConferenceDisconnect(dialInfo.DialOutUniqueId));
                string responseContent = "";
                _ = WebRequestHelper.ExecutePOST(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), postContent, out responseContent, proxy, _log);

                _log.JalviviaInformation(string.Format("Participants '{0}' disconnected.", scheduledParticipant.EmailAddress));
                return true;
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's participant id for the new call. It returns "somethingwentwrong"
        /// when the response has no data object, and "" when any exception occurs; callers must
        /// treat both as failure.
        /// </summary>
        public string Dialout(ScheduledMeeting scheduledMeeting, EndpointHardware ep, string name)
        {
            try
            {
                // Lazily fills the location cache before the first dial-out. Any failure there
                // goes to this method's catch and returns "".
                if (!pexipLocationsPopulated)
                {
                    PopulateLocations();
                }

                // Set parameters.
                string friendlyname = scheduledMeeting.MeetingTitle;
                // A blank protocol defaults to "sip"; the rtmp check below is case-insensitive.
                string protocol = string.IsNullOrWhiteSpace(ep.Protocol) ? "sip" : ep.Protocol;
                string destination = ep.DialOutURI;
                string callerAlias = name;
                string location = ep.Location;
                bool isRtmp = protocol.ToLower() == "rtmp";
                string role = "chair";
                string password = "";

                MCUConfig pexipConfig = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);
                var vmrPool = applicationSettings.VMRPools.FirstOrDefault(x => x.Id == scheduledMeeting.VMRPoolId);
                // Leaves pexipLocationList null when this server has no cache entry; the
                // null-aware checks below then use the MCU default.
                pexipLocations.TryGetValue(pexipConfig.Id, out List<string> pexipLocationList);

                // Picks a location in three steps: the endpoint's own location if this server
                // knows it, else the pool's DefaultMCULocation if known, else the server's
                // DefaultPexipLocation. For example, an endpoint set to "A" when the server lists
                // only "B" and the pool default is "B" dials from "B".
                if (pexipLocationList?.Contains(ep.Location) == true)
                {
                    location = ep.Location;
                }
                else if (vmrPool != null && pexipLocationList?.Contains(vmrPool.DefaultMCULocation) == true)
                {
                    location = vmrPool.DefaultMCULocation;
                }
                else
                {
                    location = pexipConfig.DefaultPexipLocation;
                }

                //--------------------
                // Create post string.
                //--------------------
                DialVideo dialBody = new DialVideo(scheduledMeeting.URI, destination, callerAlias, friendlyname, isRtmp, protocol, role, location);
                DialVideoTransfer dialBodyTransfer = new DialVideoTransfer(scheduledMeeting.URI, destination, callerAlias, friendlyname, isRtmp, protocol, role, location, password);

                string postcontent = "";
                // Only dialBody is serialized and sent.
                postcontent = JsonConvert.SerializeObject(dialBody);

                //--------------------------------
                // Make call and populate dial-in.
                //--------------------------------
                string postUrl = string.Format("{0}/api/admin/command/v1/participant/dial/", pexipConfig.Hostname);

                WebProxy proxy = new WebProxy();
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }

                string responseContent = "";
                // The response body comes back through responseContent and is parsed next.
                var foo = WebRequestHelper.ExecutePOST(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), postcontent, out responseContent, proxy, _log);

                // Deserialize result object.
                DialParticipantInfo diaInfoObject = JsonConvert.DeserializeObject<DialParticipantInfo>(responseContent);

                if (diaInfoObject == null || diaInfoObject.data == null)
                {
                    return "somethingwentwrong";
                }

                // The participant id is what GetParticipantStatus and disconnectCall later receive
                // as DialOutUniqueId.
                return diaInfoObject.data.participant_id;
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                return "";
            }
        }

        /// <summary>
        /// Maps the call's server state to Connecting, Connected or Disconnected; any error not
        /// handled below yields Aborted.
        /// </summary>
        public ScheduledParticipantStateEnum GetParticipantStatus(ScheduledMeeting scheduledMeeting, ScheduledParticipant scheduledParticipant, ParticipantDialInfo dialInfo)
        {
            try
            {
                string content = null;
                string postUrl;

                WebProxy proxy = new WebProxy();
                // Set when the live status lookup returns 404. The call then counts as ended and
                // its history record is read instead.
                bool participantHasBeenDisconnected = false;
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }

                MCUConfig pexipConfig = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);

                postUrl = string.Format("{0}/api/admin/status/v1/participant/{1}/?", pexipConfig.Hostname, dialInfo.DialOutUniqueId);

                // Get participant string
                try
                {
                    content = WebRequestHelper.ExecuteGET(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), proxy, _log);
                }
                catch (Exception ex)
                {
                    // The 404 case is detected from the exception message text. A failure in the
                    // history lookup is not caught here and ends as Aborted.
                    if (ex.Message.Contains("404"))
                    {
                        participantHasBeenDisconnected = true;
                        postUrl = string.Format("{0}/api/admin/history/v1/participant/{1}/?", pexipConfig.Hostname, dialInfo.DialOutUniqueId);
                        content = WebRequestHelper.ExecuteGET(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), proxy, _log);
                    }
                    else
                    {
                        throw;
                    }
                }

                // Get participant information
                ParticipantInfo participantInfo = JsonConvert.DeserializeObject<ParticipantInfo>(content);

                // Any call found only in history is reported as Disconnected, and its disconnect
                // reason is logged as an error.
                if (participantHasBeenDisconnected)
                {
                    _log.JalviviaError($"Call to {scheduledParticipant.EmailAddress} did not connect because of the following error: {participantInfo.disconnect_reason}");
                    return ScheduledParticipantStateEnum.Disconnected;
                }

                // A participant without connect_time is still ringing or negotiating; any
                // connect_time means the call is up.
                if (participantInfo.connect_time == null)
                {
                    return ScheduledParticipantStateEnum.Connecting;
                }
                else if (participantInfo.connect_time != null)
                {
                    return ScheduledParticipantStateEnum.Connected;
                }

                return ScheduledParticipantStateEnum.Aborted;
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                return ScheduledParticipantStateEnum.Aborted;
            }
        }

        /// <summary>
        /// Checks reachability and credentials by reading worker VM status. Returns true when the
        /// reply parses, even with zero workers. On any failure it returns false with the exception
        /// message, and versionInfo stays "".
        /// </summary>
        public bool TestConnection(MCUConfig mcu, out string versionInfo, out string errorMessage, bool deepTestMode = false)
        {
            versionInfo = "";
            try
            {
                string postUrl = string.Format("{0}/api/admin/status/v1/worker_vm/?", mcu.Hostname);
                
                // deepTestMode only adds log lines at each step and does not change the result.
                if (deepTestMode)
                {
                    _log.JalviviaInformation($"Connecting to: {postUrl}");
                }

                // Proxy settings come from applicationSettings, not from the mcu argument under
                // test.
                WebProxy proxy = new WebProxy();
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }

                string content = WebRequestHelper.ExecuteGET(postUrl, mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, _log);

                if (deepTestMode)
                {
                    _log.JalviviaInformation($"The worker_vm process test gave the following result:\r\n{content}\r\n");
                }

                // Get VMR information.
                WorkerVMInfo objectWorker_vm = JsonConvert.DeserializeObject<WorkerVMInfo>(content);

                if (deepTestMode)
                {
                    _log.JalviviaInformation($"Deserializing object. Found {objectWorker_vm.objects.Count.ToString()} elements");
                }

                // Version comes from the first listed worker only; with no workers versionInfo
                // stays "".
                if (objectWorker_vm.objects.Count > 0)
                {
                    versionInfo = objectWorker_vm.objects[0].version;
                }

                if (deepTestMode)
                {
                    _log.JalviviaInformation($"Found conference version {versionInfo} on a conf node");
                }

                errorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Decrypts the server and proxy passwords and forwards the settings to the overload below.
        /// </summary>
        public List<string> getPexipLocations(MCUConfig mcu)
        {
            return getPexipLocations(mcu.Hostname, mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password),
                                     applicationSettings.ProxyServerConnectMCU, applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort, applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
        }

        /// <summary>
        /// Returns all system locations from the given host
        /// </summary>
        public List<string> getPexipLocations(string url, string username, string password, bool useProxy, string proxyServerAddress, string proxyServerPort, string proxyServerUsername, string proxyServerPassword)
        {
            try
            {
                // Appends the path to the local copy of the base URL, so the base must not end in
                // a slash to avoid "//".
                url += "/api/admin/status/v1/system_location/";
                _log.JalviviaInformation($"Getting Pexip locations from {url}");

                WebProxy proxy = new WebProxy();
                // This overload also skips the proxy when the address is empty, which the other
                // methods do not check.
                if (useProxy && !String.IsNullOrEmpty(proxyServerAddress))
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", proxyServerAddress, proxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(proxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(proxyServerUsername, proxyServerPassword);
                    }
                }

                string responseContent = WebRequestHelper.ExecuteGET(url, username, password, proxy, _log);

                // An empty body is raised as an error with a hint to use https, then logged and
                // rethrown.
                if (String.IsNullOrWhiteSpace(responseContent))
                {
                    throw new Exception("Pexip returned empty data. Try connecting again with https://");
                }

                List<string> locations = new List<string>();
                if (!String.IsNullOrWhiteSpace(responseContent))
                {
                    // Reads names by regex over the raw JSON instead of parsing it. It captures
                    // the text in each "name": "value", pair with exactly one space, non-greedily;
                    // "name": "Oslo", gives Oslo. Other spacing or a name as the last field yields
                    // nothing.
                    var regex = new Regex("\"name\": \"(.*?)\",");

                    foreach (Match match in regex.Matches(responseContent))
                    {
                        locations.Add(match.Groups[1].Value);
                    }
                }

                return locations;
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                throw;
            }
        }

        /// <summary>
        /// Posts the warning through the client API for the meeting URI, while holding a token. It
        /// can block the caller for the configured overlay duration plus 5 seconds; a 30-second
        /// setting blocks about 35 seconds. It returns true when both modes are off, false for
        /// SKYPETEL_NO meetings or on any error.
        /// </summary>
        public bool sendMessage(ScheduledMeeting scheduledMeeting, String message)
        {
            try
            {
                // With both warning modes off there is nothing to send, and the call still counts
                // as successful.
                if (!applicationSettings.ConferenceEndWarningModeChat && !applicationSettings.ConferenceEndWarningModeVideoStream)
                {
                    _log.JalviviaWarning("Cancelling send message because both send message to chat and videostream is disabled");
                    return true;
                }

                if (scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.SKYPETEL_NO)
                {
                    _log.JalviviaWarning("Cancelling send message because this is a Skype GW call, and not a conference");
                    return false;
                }

                //-------------------------
                //  Parameters
                //-------------------------
                String url = "";

                WebProxy proxy = new WebProxy();
                if (applicationSettings.ProxyServerConnectMCU)
                {
                    proxy = new WebProxy(new Uri(string.Format("{0}:{1}", applicationSettings.ProxyServerAddress, applicationSettings.ProxyServerPort)));
                    if (!String.IsNullOrWhiteSpace(applicationSettings.ProxyServerUsername))
                    {
                        proxy.Credentials = new NetworkCredential(applicationSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(applicationSettings.ProxyServerPassword));
                    }
                }

                // The request_token call may need the host pin, so a null HostPin is fetched from
                // the admin API first. getPinCodes may leave it null if the alias is not found.
                if (scheduledMeeting.HostPin == null)
                {
                    getPinCodes(scheduledMeeting, proxy);
                }

                MCUConfig pexipConfig = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);

                // The display name sent with the token request is the configured meeting manager
                // name.
                String jsonstring = JsonConvert.SerializeObject(new ConferenceAuthentication(applicationSettings.ConferenceEndWarningMeetingManagerName));
                // Client calls go to ConferenceEndWarningPexipNode, not the admin Hostname, and
                // address the conference by its URI.
                url = string.Format("{0}/api/client/v2/conferences/{1}/request_token", pexipConfig.ConferenceEndWarningPexipNode, scheduledMeeting.URI);

                var responseContent = "";
                string token = "";

                try
                {
                    // HostPin is passed as the last argument of the token request.
                    WebRequestHelper.ExecutePOST(url, "anonymous", "", jsonstring, out responseContent, proxy, _log, "application/json", null, "", scheduledMeeting.HostPin);
                }
                catch (Exception ex)
                {
                    // Try with pin if vmr is locked
                    if (ex.Message.Contains("\"pin\": \"required\""))
                    {
                        // A "pin required" error triggers a fresh pin fetch and exactly one retry;
                        // a second failure goes to the outer catch.
                        getPinCodes(scheduledMeeting, proxy);
                        WebRequestHelper.ExecutePOST(url, "anonymous", "", jsonstring, out responseContent, proxy, _log, "application/json", null, "", scheduledMeeting.HostPin);
                    }
                    else
                    {
                        // Other errors are rethrown with only their message, and the outer catch
                        // logs them and returns false.
                        throw new Exception(ex.Message);
                    }
                }

                var request_token = JsonConvert.DeserializeObject<Request_token>(responseContent);
                // This token authorizes every later client call in this method and is released at
                // the end.
                token = request_token.result.token;

                if (applicationSettings.ConferenceEndWarningModeChat)
                {
                    // Send Message
                    jsonstring = JsonConvert.SerializeObject(new ConferenceMessage<string>(message));
                    url = string.Format("{0}/api/client/v2/conferences/{1}/message", pexipConfig.ConferenceEndWarningPexipNode, scheduledMeeting.URI);                    
                    responseContent = "";
                    WebRequestHelper.ExecutePOST(url, "anonymous", "", jsonstring, out responseContent, proxy, _log, "application/json", null, token);
                }

                // Send Overlay text
                if (applicationSettings.ConferenceEndWarningModeVideoStream)
                {
                    // The layout override shows the message as positional overlay text, leaving
                    // indicators and the plus-n count on auto.
                    var override_layout = new Override_layout();
                    var layout = new Layout();
                    layout.actors_overlay_text = "positional";
                    layout.indicators = "auto";
                    layout.plus_n = "auto";
                    layout.positional_overlay_text = new List<string>() { message };
                    override_layout.layouts = new List<Layout>() { layout };

                    jsonstring = JsonConvert.SerializeObject(override_layout);
                    url = string.Format("{0}/api/client/v2/conferences/{1}/override_layout", pexipConfig.ConferenceEndWarningPexipNode, scheduledMeeting.URI);
                    responseContent = "";
                    var override_layout_result = WebRequestHelper.ExecutePOST(url, "anonymous", "", jsonstring, out responseContent, proxy, _log, "application/json", null, token);

                    // Wait application setting seconds
                    Thread.Sleep(applicationSettings.ConferenceEndWarningDurationSeconds * 1000);

                    // Remove overlay text
                    layout.positional_overlay_text = new List<string>() { "" };
                    jsonstring = JsonConvert.SerializeObject(override_layout);
                    url = string.Format("{0}/api/client/v2/conferences/{1}/override_layout", pexipConfig.ConferenceEndWarningPexipNode, scheduledMeeting.URI);
                    responseContent = "";
                    override_layout_result = WebRequestHelper.ExecutePOST(url, "anonymous", "", jsonstring, out responseContent, proxy, _log, "application/json", null, token);

                    // Restores actor labels to match the pool: "auto" when ParticipantLabels is
                    // on, otherwise "off".
                    var vmrp = applicationSettings.VMRPools.Find(vmrp => scheduledMeeting.VMRPoolId == vmrp.Id) as OneTimeVMRPool;
                    if (vmrp != null && vmrp.ParticipantLabels)
                    {
                        layout.actors_overlay_text = "auto";
                    }
                    else
                    {
                        layout.actors_overlay_text = "off";
                    }
                    jsonstring = JsonConvert.SerializeObject(override_layout);
                    url = string.Format("{0}/api/client/v2/conferences/{1}/override_layout", pexipConfig.ConferenceEndWarningPexipNode, scheduledMeeting.URI);
                    responseContent = "";
                    override_layout_result = WebRequestHelper.ExecutePOST(url, "anonymous", "", jsonstring, out responseContent, proxy, _log, "application/json", null, token);
                }

                // Wait 5 seconds
                Thread.Sleep(5000);

                // Release token
                url = string.Format("{0}/api/client/v2/conferences/{1}/release_token", pexipConfig.ConferenceEndWarningPexipNode, scheduledMeeting.URI);
                responseContent = "";
                // Sent even when neither block above ran; an empty body is posted with the token.
                WebRequestHelper.ExecutePOST(url, "anonymous", "", "", out responseContent, proxy, _log, "application/json", null, token);

                return true;
            }
            catch (Exception ex)
            {
                _log.JalviviaError(ex, null);
                return false;
            }
        }
        #region PRIVATE FUNCTIONS

        /// <summary>
        /// Fills HostPin and GuestPin from the room found by the meeting URI alias. It returns
        /// false without touching the pins when no alias matches. A room without a pin sets both to
        /// "". On any exception both are set to "" and it returns false.
        /// </summary>
        private bool getPinCodes(ScheduledMeeting scheduledMeeting, WebProxy proxy)
        {
            try
            {
                var postUrl = "";

                MCUConfig pexipConfig = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);
                // Uniqueid for VMR
                postUrl = string.Format("{0}/api/admin/configuration/v1/conference_alias/?alias={1}", pexipConfig.Hostname, scheduledMeeting.URI);

                _log.JalviviaInformation($"Getting VMR ID from {postUrl}");

                string content = WebRequestHelper.ExecuteGET(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), proxy, _log);


                // Get VMR information.
                AliasDefinition objectConference_alias = JsonConvert.DeserializeObject<AliasDefinition>(content);

                if (objectConference_alias.objects.Count == 0)
                {
                    return false;
                }

                // Pin for VMR
                postUrl = string.Format("{0}/{1}", pexipConfig.Hostname, objectConference_alias.objects[0].conference);

                _log.JalviviaInformation($"Getting host pin from from {postUrl}");

                content = WebRequestHelper.ExecuteGET(postUrl, pexipConfig.Username, EncryptionHelper.tryDecrypt(pexipConfig.Password), proxy, _log);

                // Add pin to meeting object.
                VMRResponseDefinition objectConference = JsonConvert.DeserializeObject<VMRResponseDefinition>(content);
                if (!String.IsNullOrWhiteSpace(objectConference.pin))
                {
                    _log.JalviviaInformation($"Found host pin for conference with alias={scheduledMeeting.URI}");
                    scheduledMeeting.HostPin = objectConference.pin;
                    // The guest pin becomes "" when the room has a host pin but no guest pin.
                    scheduledMeeting.GuestPin = String.IsNullOrEmpty(objectConference.guest_pin) ? "" : objectConference.guest_pin;
                }
                else
                {
                    scheduledMeeting.HostPin = "";
                    scheduledMeeting.GuestPin = "";
                }

                return true;
            }
            catch (Exception)
            {
                scheduledMeeting.HostPin = "";
                scheduledMeeting.GuestPin = "";
                return false;
            }
        }

        #endregion
    }
}
