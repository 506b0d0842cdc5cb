/*
 * Drives a CMS video conferencing server through its api/v1 REST interface, using form-encoded
 * requests with a 30-second timeout. Each call looks up the MCU for the meeting's VMR pool, builds
 * a proxy and decrypts the stored password per request. ProvisionVMR creates an optional host call
 * leg profile, the coSpace, an optional guest profile with an access method, and then a call. It
 * stores the call id in meeting.VMRMetadata, where Dialout and the video message in sendMessage
 * read it back. New resource ids are cut from the Location response header by stripping known URL
 * prefixes. The small classes at the end are targets for XML responses converted to JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Models;
using BasicmeetingtypeEnum = DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum;

namespace DorviLia.SMS.Library;
/// <summary>
/// Implements IMCUManager for CMS. It keeps no state besides the logger and the settings it was
/// built with.
/// </summary>
public class AcanoIntegrationManager : IMCUManager
{
    ILogger<AcanoIntegrationManager> logger;
    public ApplicationSettings applicationSettings { get; set; }

    public AcanoIntegrationManager(ILogger<AcanoIntegrationManager> logger, ApplicationSettings applicationSettings)
    {
        this.logger = logger;
        this.applicationSettings = applicationSettings;
    }

    /// <summary>
    /// Returns true whenever it finishes. A failed GET whose message has no "400", or a failed
    /// coSpace DELETE other than 400 or 404, throws out of the method instead. Profile ids are
    /// fetched before the coSpace is deleted, because after deletion they can no longer be read
    /// from it.
    /// </summary>
    public bool DeprovisionVMR(ScheduledMeeting meeting)
    {
        var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);
        var mcu = applicationSettings.GetMCUForVmrPool(meeting.VMRPoolId);
        var hostProfileId = string.Empty;
        var guestProfileId = string.Empty;

        var url = $"{mcu.Hostname}/api/v1/cospaces/{meeting.VMRUniqueId}";
        // Profiles are looked up only when the meeting has a host or guest pin, matching the cases
        // in which ProvisionVMR creates them.
        if (!string.IsNullOrWhiteSpace(meeting.HostPin) || !string.IsNullOrWhiteSpace(meeting.GuestPin))
        {
            string xmlString;
            try
            {
                logger.JalviviaDebug("Getting cospace for host for meeting: " + meeting.MeetingTitle);
                xmlString = WebRequestHelper.ExecuteGET(url, mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, false, 30000);
            }
            catch (Exception ex) when (ex.Message.Contains("400"))
            {
                logger.JalviviaDebug("Cospace not found: " + meeting.MeetingTitle);
                return true; //We dont want to show room error if the cospace doesnt exist
            }

            try
            {
                // Reads the host profile id from the coSpace's own callLegProfile element.
                hostProfileId = Regex.Match(xmlString, "<callLegProfile>(.*)</callLegProfile>").Groups[1].Value;
                xmlString = "";

                logger.JalviviaDebug("Getting callegprofile for guest for meeting: " + meeting.MeetingTitle);
                xmlString = WebRequestHelper.ExecuteGET(url + "/accessmethods", mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
                // Takes the access method id from the list response and then fetches that access
                // method to read the guest profile id.
                var accessMethodId = Regex.Match(xmlString, "id=\"(.*)\"").Groups[1].Value;
                xmlString = WebRequestHelper.ExecuteGET(url + "/accessmethods/" + accessMethodId, mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
                guestProfileId = Regex.Match(xmlString, "<callLegProfile>(.*)</callLegProfile>").Groups[1].Value;

            }
            catch (Exception ex)
            {
                logger.JalviviaError(ex, "DeprovisionVMR - get the callegprofile");
            }
        }

        //Delete cospace
        try
        {
            WebRequestHelper.ExecuteDELETE(url, mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
        }
        catch (Exception ex) when (ex.Message.Contains("404") || ex.Message.Contains("400"))
        {
            //We dont want to show room error
        }

        //Delete call leg profiles
        if (!string.IsNullOrWhiteSpace(meeting.HostPin) || !string.IsNullOrWhiteSpace(meeting.GuestPin))
        {
            // Each profile is deleted in its own try, so a failure on the host profile still lets
            // the guest profile be removed.
            if (!string.IsNullOrWhiteSpace(hostProfileId))
            {
                try
                {
                    logger.JalviviaDebug("Deleting calllegprofile for host for meeting: " + meeting.MeetingTitle);
                    WebRequestHelper.ExecuteDELETE($"{mcu.Hostname}/api/v1/callLegProfiles/{hostProfileId}", mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
                }
                catch (Exception ex)
                {
                    logger.JalviviaError(ex, "DeprovisionVMR - delete calllegprofile host");
                }
            }

            if (!string.IsNullOrWhiteSpace(guestProfileId))
            {
                try
                {
                    logger.JalviviaDebug("Deleting calllegprofile for guest for meeting: " + meeting.MeetingTitle);
                    WebRequestHelper.ExecuteDELETE($"{mcu.Hostname}/api/v1/callLegProfiles/{guestProfileId}", mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
                }
                catch (Exception ex)
                {
                    logger.JalviviaError(ex, "DeprovisionVMR - delete calllegprofile guest");
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the new call leg id for WebexHybridCall meetings. Unsupported meeting types return
    /// an empty string, and any exception returns the exception message instead of an id.
    /// </summary>
    public string Dialout(ScheduledMeeting scheduledMeeting, EndpointHardware ep, string name)
    {
        try
        {
            var encoding = "";
            var resp = "";

            var dialOutUri = ep.DialOutURI;

            switch (scheduledMeeting.BasicMeetingType)
            {
                case BasicmeetingtypeEnum.StaticVMR:
                    logger.JalviviaError("It is not supported to dial out from a static VMR on CMS");
                    break;
                case BasicmeetingtypeEnum.PreProvisionedVMR:
                    logger.JalviviaError("It is not supported to dial out from a pre provisioned VMR on CMS");
                    break;
                case BasicmeetingtypeEnum.WebexHybridCall:
                    var mcu = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);
                    // VMRMetadata holds the call id that ProvisionVMR stored, so the call leg is
                    // added to that running call.
                    var url = $"{mcu.Hostname}/api/v1/calls/{scheduledMeeting.VMRMetadata}/calllegs";

                    //In CMS callm the API these protocols can be set: "sipTcp", "sipUdp", "sipTls" and "h323"
                    var XML = $"remoteParty={dialOutUri}";

                    var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);
                    resp = WebRequestHelper.ExecutePOST(url, mcu.Username,
                        EncryptionHelper.tryDecrypt(mcu.Password), XML, out encoding, proxy, logger,
                        "application/x-www-form-urlencoded", null, "", "", 30000).Headers["Location"];
                    // Strips the prefixes from the Location header. For example,
                    // "/api/v1/callLegs/abc" becomes "abc". A missing header leaves resp null.
                    resp = resp?.Replace(url, "").Replace("/api/v1/callLegs/", "");
                    break;
                case BasicmeetingtypeEnum.TeamsDualHome:
                    logger.JalviviaError("It is not supported to dial out from a Skype Dual Home call on CMS");
                    break;
            }

            return resp;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Deletes the call leg named by DialOutUniqueId. It returns false and logs on any failure,
    /// including a missing MCU or a failed request.
    /// </summary>
    public bool disconnectCall(ScheduledMeeting scheduledMeeting, ScheduledParticipant scheduledParticipant, ParticipantDialInfo dialInfo)
    {
        try
        {
            var mcu = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);
            var url = $"{mcu.Hostname}/api/v1/calllegs/{dialInfo.DialOutUniqueId}";
            var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);
            WebRequestHelper.ExecuteDELETE(url, mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
            logger.JalviviaInformation($"Participants '{scheduledParticipant.EmailAddress}' disconnected.");
            return true;
        }
        catch (Exception exception)
        {
            logger.JalviviaError(exception);
            return false;
        }
    }

    /// <summary>
    /// Two independent channels are used: a chat message posted to the coSpace, and a text overlay
    /// set on the running call for the configured number of seconds. Either, both or neither may be
    /// sent, and true is returned even when neither setting applies. An exception in the chat post
    /// skips the overlay and returns false.
    /// </summary>
    public bool sendMessage(ScheduledMeeting scheduledMeeting, string message)
    {
        string encoding = "";
        try
        {
            var reqparm = "";
            var mcu = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);

            var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);

            // Chat needs the coSpace id in VMRUniqueId, while the overlay below needs the call id
            // in VMRMetadata.
            if (applicationSettings.ConferenceEndWarningModeChat && !string.IsNullOrEmpty(scheduledMeeting.VMRUniqueId))
            {
                var url = $"{mcu.Hostname}/api/v1/coSpaces/{scheduledMeeting.VMRUniqueId}/messages";
                reqparm = $"message={message}&from={applicationSettings.ConferenceEndWarningMeetingManagerName}";
                WebRequestHelper.ExecutePOST(url, mcu.Username,
                    EncryptionHelper.tryDecrypt(mcu.Password), reqparm, out encoding, proxy, logger,
                    "application/x-www-form-urlencoded", null, "", "", 30000);
            }

            if (applicationSettings.ConferenceEndWarningModeVideoStream && !string.IsNullOrEmpty(scheduledMeeting.VMRMetadata))
            {
                var url = $"{mcu.Hostname}/api/v1/calls/{scheduledMeeting.VMRMetadata}";
                reqparm = $"messageText={message}&messageDuration={applicationSettings.ConferenceEndWarningDurationSeconds}&messagePosition=bottom";
                WebRequestHelper.ExecutePUT(url, mcu.Username,
                    EncryptionHelper.tryDecrypt(mcu.Password), reqparm, out encoding, proxy, logger,
                    "application/x-www-form-urlencoded", timeoutMs: 30000);
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex);
            return false;
        }
    }

    /// <summary>
    /// Provisions a meeting room and returns the coSpace id. It fills in any missing secrets,
    /// NumericVMRURI and VMRMetadata on the meeting it is given, and it logs and rethrows any
    /// failure.
    /// </summary>
    public string ProvisionVMR(ScheduledMeeting meeting, out string vmrName)
    {
        // Removes ampersands from the title before XML-escaping it.
        vmrName = SecurityElement.Escape(meeting.MeetingTitle.Replace("&", ""));
        //In case of old database configurations
        if (string.IsNullOrWhiteSpace(meeting.HostSecret))
        {
            // Missing host or guest secrets are filled with random 8-character strings and written
            // back onto the meeting.
            meeting.HostSecret = Utility.Get8CharacterRandomString();
        }

        if (string.IsNullOrWhiteSpace(meeting.GuestSecret))
        {
            meeting.GuestSecret = Utility.Get8CharacterRandomString();
        }

        // Caps the name at 100 characters. For example, a 120-character name keeps its first 97
        // characters and adds "...".
        if (vmrName.Length > 100)
        {
            vmrName = vmrName[0..97] + "...";
        }

        try
        {
            var mcu = applicationSettings.GetMCUForVmrPool(meeting.VMRPoolId);
            var url = $"{mcu.Hostname}/api/v1/cospaces/";
            var xmlResponse = "";
            var reqparm = "";

            var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);

            var hostProfileId = "";
            // The host profile exists only when there is a host pin. It is attached to the coSpace
            // itself, so callers using the coSpace's own passcode get host settings.
            if (!string.IsNullOrWhiteSpace(meeting.HostPin))
            {
                const string hostProfilePath = "api/v1/callLegProfiles/";
                var profileUrl = $"{mcu.Hostname}/{hostProfilePath}";

                var hostProfileDetails = getHostProfileDetails();
                hostProfileId = WebRequestHelper.ExecutePOST(profileUrl, mcu.Username,
                    EncryptionHelper.tryDecrypt(mcu.Password), hostProfileDetails, out xmlResponse, proxy, logger,
                    "application/x-www-form-urlencoded", timeoutMs: 30000).Headers["Location"];
                // Reduces the Location header to the bare id. For example,
                // "/api/v1/callLegProfiles/p1" becomes "p1".
                hostProfileId = hostProfileId.Replace(url, "").Replace("/" + hostProfilePath, "");
                logger.JalviviaInformation("Call leg profile for Hosts for CMS Space for meeting '" + meeting.MeetingTitle + "' created. ");
            }

            //We want to add the numeric part of URI 
            meeting.NumericVMRURI = Regex.Match(meeting.VMRURI, "\\d+@").Value.TrimEnd('@');
            reqparm = "name={0}&uri={1}&callId={2}&secret={3}";

            // The uri value is the part of VMRURI before its first '@'. With "room123@host" that
            // is "room123".
            var pValues = new { vmrName, uri = Regex.Match(meeting.VMRURI, "(.*?)@").Groups[1].Value, numericUri = meeting.NumericVMRURI, hostSecret = meeting.HostSecret };
            reqparm = string.Format(reqparm, pValues.vmrName, pValues.uri, pValues.numericUri, pValues.hostSecret);
            if (!string.IsNullOrEmpty(meeting.HostPin))
            {
                reqparm += "&callLegProfile=" + hostProfileId + "&passcode=" + meeting.HostPin;
            }

            //Add Cdr tag
            if (!string.IsNullOrEmpty(applicationSettings.CdrTag))
            {
                var cdrTag = applicationSettings.CdrTag;
                // The CDR tag is cut to its first 100 characters before it is sent.
                if (cdrTag.Length > 100) cdrTag = cdrTag.Remove(100);
                reqparm += "&cdrTag=" + cdrTag;
            }

            var coSpaceId = WebRequestHelper.ExecutePOST(url, mcu.Username,
                EncryptionHelper.tryDecrypt(mcu.Password), reqparm, out xmlResponse, proxy, logger,
                "application/x-www-form-urlencoded", timeoutMs: 30000).Headers["Location"];
            coSpaceId = coSpaceId.Replace(url, "").Replace("/api/v1/coSpaces/", "");

            logger.JalviviaInformation(
                $"CMS Space with Id '{coSpaceId}' created. Creating access method...");

            // A guest profile and access method are created whenever either pin is set. With only
            // a host pin, the access method gets no passcode and guests still join through it with
            // the guest profile.
            if (!string.IsNullOrWhiteSpace(meeting.HostPin) || !string.IsNullOrWhiteSpace(meeting.GuestPin))
            {
                const string guestProfilePath = "api/v1/callLegProfiles/";
                var profileUrl = $"{mcu.Hostname}/{guestProfilePath}";

                var guestProfileDetails = getGuestProfileDetails();
                var guestProfileId = WebRequestHelper.ExecutePOST(profileUrl, mcu.Username,
                    EncryptionHelper.tryDecrypt(mcu.Password), guestProfileDetails, out xmlResponse, proxy, logger,
                    "application/x-www-form-urlencoded", timeoutMs: 30000).Headers["Location"];
                guestProfileId = guestProfileId.Replace(url, "").Replace("/" + guestProfilePath, "");

                logger.JalviviaInformation("Call leg profile for Guests for CMS Space for meeting '" + meeting.MeetingTitle + "' created. ");


                var guestUrl = $"{mcu.Hostname}/api/v1/cospaces/{coSpaceId}/accessmethods";
                var guestPValues = new
                { numericUri = meeting.NumericVMRURI, guestProfileId = guestProfileId, guestPin = meeting.GuestPin, uri = Regex.Match(meeting.VMRURI, "(.*?)@").Groups[1].Value, guestSecret = meeting.GuestSecret };

                // The placeholders are out of numeric order on purpose: {3} takes the guest secret
                // and {2} the guest profile id, matching the argument order below.
                var guestReqparm = "uri={0}&callId={1}&secret={3}&callLegProfile={2}";

                guestReqparm = string.Format(guestReqparm, guestPValues.uri, guestPValues.numericUri, guestPValues.guestProfileId, guestPValues.guestSecret);
                if (!string.IsNullOrEmpty(meeting.GuestPin))
                {
                    // The guest passcode is added only when a guest pin exists.
                    guestReqparm += string.Format("&passcode={0}", guestPValues.guestPin);
                }

                var accessMethodId = WebRequestHelper.ExecutePOST(guestUrl, mcu.Username,
                    EncryptionHelper.tryDecrypt(mcu.Password), guestReqparm, out xmlResponse, proxy, logger,
                    "application/x-www-form-urlencoded", timeoutMs: 30000).Headers["Location"];
                accessMethodId =
                    accessMethodId.Replace(url, "").Replace("/api/v1/coSpaces/" + coSpaceId + "/accessMethods/", "");
                logger.JalviviaInformation(
                    $"Access method with Id '{accessMethodId}' created. Creating a call...");
            }
            else
            {
                logger.JalviviaDebug("Skipping accessMethod because there is neither a host nor a guest pin in this meeting");
            }

            //Provisioning the Call
            reqparm = string.Format("coSpace={0}&name={1}", coSpaceId, vmrName);
            url = $"{mcu.Hostname}/api/v1/calls/";
            var callId = WebRequestHelper.ExecutePOST(url, mcu.Username,
                EncryptionHelper.tryDecrypt(mcu.Password), reqparm, out xmlResponse, proxy, logger,
                "application/x-www-form-urlencoded", timeoutMs: 30000).Headers["Location"];
            callId = callId.Replace(url, "").Replace("/api/v1/calls/", "");

            // Stores the call id on the meeting, where Dialout and sendMessage's overlay read it.
            meeting.VMRMetadata = callId;
            logger.JalviviaInformation(
                $"Call with Id '{callId}' created. Provisioning done.");
            return coSpaceId;

        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex);
            throw;
        }
    }

    /// <summary>
    /// Uses the configured guest profile form string if there is one. Otherwise it defaults to
    /// needsActivation=true, so guest call legs wait for activation.
    /// </summary>
    private string getGuestProfileDetails()
    {
        if (!string.IsNullOrEmpty(applicationSettings.CMSGuestProfile))
        {
            return applicationSettings.CMSGuestProfile;
        }

        return "needsActivation=true";
    }

    /// <summary>
    /// Uses the configured host profile form string if there is one. Otherwise it defaults to
    /// needsActivation=false, so host call legs are active at once.
    /// </summary>
    private string getHostProfileDetails()
    {
        if (!string.IsNullOrEmpty(applicationSettings.CMSHostProfile))
        {
            return applicationSettings.CMSHostProfile;
        }

        return "needsActivation=false";
    }

    /// <summary>
    /// Maps the call leg's status to a participant state. A null result gives Disconnected, any
    /// state other than "connected" gives Connecting, "connected" gives Connected, and any
    /// exception is logged and gives Aborted.
    /// </summary>
    public ScheduledParticipantStateEnum GetParticipantStatus(ScheduledMeeting scheduledMeeting, ScheduledParticipant participant, ParticipantDialInfo dialInfo)
    {
        try
        {
            var mcu = applicationSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId);
            var url = $"{mcu.Hostname}/api/v1/calllegs/{dialInfo.DialOutUniqueId}";
            var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);
            var callLegInfo = WebRequestHelper.ExecuteGET(url, mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
            XmlDocument xmd = new XmlDocument();
            // Setting the resolver to null keeps the parser from fetching external resources that
            // the response refers to.
            xmd.XmlResolver = null;
            xmd.LoadXml(callLegInfo);
            // SerializeXmlNode keeps the element name as the outer JSON key, giving
            // {"status":{...}}. That is why CallLeg exposes a status property.
            CallLeg callLeg = JsonConvert.DeserializeObject<CallLeg>(JsonConvert.SerializeXmlNode(xmd.SelectSingleNode("callLeg/status")));

            if (callLeg == null)
            {
                return ScheduledParticipantStateEnum.Disconnected;
            }
            else if (callLeg.status.state != "connected")
            {
                return ScheduledParticipantStateEnum.Connecting;
            }
            else if (callLeg.status.state == "connected")
            {
                return ScheduledParticipantStateEnum.Connected;
            }
        }
        catch (Exception exception)
        {
            logger.JalviviaError(exception);
        }

        return ScheduledParticipantStateEnum.Aborted;
    }

    /// <summary>
    /// Checks reachability by reading system/status and returning its software version. On failure
    /// it returns false with the exception message, and versionInfo stays empty.
    /// </summary>
    public bool TestConnection(MCUConfig mcu, out string versionInfo, out string errorMessage, bool deepTestMode = false)
    {
        versionInfo = "";
        try
        {
            var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);
            var xmlString = WebRequestHelper.ExecuteGET($"{mcu.Hostname}/api/v1/system/status", mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);
            XmlDocument xmd = new XmlDocument();
            xmd.XmlResolver = null;
            xmd.LoadXml(xmlString);

            StatusInfo statusInfo = JsonConvert.DeserializeObject<StatusInfo>(JsonConvert.SerializeXmlNode(xmd.SelectSingleNode("status")));
            versionInfo = statusInfo.status.softwareVersion;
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
    /// Returns the ids of coSpaces with an empty name, taken in list order and stopping at the
    /// first named one. An error is logged, and the ids collected so far are still returned.
    /// </summary>
    public List<string> GetGhostSpaces(MCUConfig mcu)
    {
        var cospaceList = new List<string>();
        try
        {
            var proxy = WebProxyFactory.CreateWebProxyForMCUs(applicationSettings);
            var xmlString = WebRequestHelper.ExecuteGET($"{mcu.Hostname}/api/v1/cospaces", mcu.Username, EncryptionHelper.tryDecrypt(mcu.Password), proxy, logger, timeoutMs: 30000);

            var doc = System.Xml.Linq.XDocument.Parse(xmlString);
            var coSpaceElements = doc.Root.Elements("coSpace");
            if (coSpaceElements.Any() == false)
            {
                return cospaceList;
            }
            else
            {
                foreach (var cospace in coSpaceElements)
                {
                    // A named coSpace ends the scan with break, so unnamed spaces listed after it
                    // are not collected.
                    if (!string.IsNullOrEmpty(cospace.Element("name").Value))
                    {
                        break;
                    }
                    else
                    {
                        cospaceList.Add(cospace.Attribute("id").Value);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex);
        }
        return cospaceList;
    }
}

/// <summary>
/// Matches the {"status":{...}} JSON produced from the status element in TestConnection.
/// </summary>
public class StatusInfo
{
    public Status status { get; set; }
}

public class Status
{
    public string softwareVersion { get; set; }
}

/// <summary>
/// Matches the JSON made from the callLeg/status element, whose root key is status.
/// </summary>
public class CallLeg
{
    public string name { get; set; }

    public CallLegStatus status { get; set; }
}

/// <summary>
/// state is compared with "connected" in GetParticipantStatus.
/// </summary>
public class CallLegStatus
{
    public int durationSeconds { get; set; }

    public string state { get; set; }
}
