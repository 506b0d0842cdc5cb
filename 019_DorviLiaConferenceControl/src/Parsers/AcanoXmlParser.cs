/*
 * Turns XML from a Cisco Acano bridge API into Conference and Participant models, using the
 * injected bridge for follow-up detail requests and for its Id, Name, capability flags and
 * layouts. ParseCalls walks the call list, blocks on a per-call detail request, keeps only calls
 * with at least one call leg and parses each detail document through ParseCall. ParseCallLegs does
 * the same for call legs, fetching detailed leg XML before ParseCallLeg maps configuration and
 * media statistics onto a Participant. Every request runs sequentially and synchronously on the
 * calling thread.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Bridge;

namespace DorviLia.ConferenceControl.Parsers;

public class AcanoXmlParser
{
    // inject bridge with services
    public BridgeAcano Bridge;

    public AcanoXmlParser(BridgeAcano bridge)
    {
        Bridge = bridge;
    }

    /// <summary>
    /// Parse XML string from Acano API call/status
    /// </summary>
    /// <param name="xml">
    /// &lt;calls&gt;
    /// &lt;call id="a099e6b2-7224-4be4-8733-82c28c63db69"&gt;
    /// &lt;name&gt;hejsa&lt;/name&gt;
    /// &lt;callCorrelator&gt;88b5821c-c14d-466d-9313-7ef87c76ce36&lt;/callCorrelator&gt;
    /// &lt;locked&gt;false&lt;/locked&gt;
    /// &lt;callStart&gt;2017-06-03T07:11:41Z&lt;/callStart&gt;
    /// &lt;durationSeconds&gt;3&lt;/durationSeconds&gt;
    /// &lt;coSpace&gt;15095a4e-19b8-447d-acc7-3408b29f0b2f&lt;/coSpace&gt;
    /// &lt;/call&gt;
    /// &lt;call id="b30296a7-bb57-4af5-b746-ec07be804dc4"&gt;
    /// &lt;name&gt;Example Call&lt;/name&gt;
    /// &lt;callCorrelator&gt;e2a20b4a-f74d-471b-8bce-cdb04b247b4d&lt;/callCorrelator&gt;
    /// &lt;locked&gt;false&lt;/locked&gt;
    /// &lt;callStart&gt;2017-06-14T12:45:04Z&lt;/callStart&gt;
    /// &lt;durationSeconds&gt;62&lt;/durationSeconds&gt;
    /// &lt;/call&gt;
    /// &lt;/calls&gt;
    /// </param>
    /// <returns></returns>
    public List<Conference> ParseCalls(string xml)
    {
        // The string overload only parses the document; malformed XML makes XDocument.Parse throw
        // before any bridge request is made.
        return ParseCalls(XDocument.Parse(xml));
    }

    public List<Conference> ParseCalls(XDocument xmlDoc)
    {
        var allConferences = new List<Conference>();

        // Parse XML response to objects
        foreach (var c in xmlDoc.Root.Elements("call"))
        {
            // Blocks on the async bridge call, so one request per call runs in sequence; a call
            // element without an id attribute passes null to the bridge.
            var xml = Bridge.GetSingleCallDetails(c.Attribute("id")?.Value).GetAwaiter().GetResult();
            // The detail document must contain an integer numCallLegs; if the element is absent,
            // int.Parse receives null and throws. A value of 0 drops the call, so calls with no
            // participants never appear.
            if (int.Parse(XDocument.Parse(xml).Root.Element("numCallLegs")?.Value) > 0)
            {
                // The detail XML, not the list entry c, is what becomes the Conference, so fields
                // missing from the summary can still be read.
                allConferences.Add(ParseCall(xml));
            }
        }
        return allConferences;
    }



    public Conference ParseCall(string xml)
    {
        var xmlDoc = XDocument.Parse(xml);
        // The detail document's root is expected to be the call element itself.
        return ParseCall(xmlDoc.Root);
    }

    public Conference ParseCall(XElement callElement)
    {
        var id = callElement.Attribute("id")?.Value;
        var name = callElement.Element("name")?.Value;
        var clusteredId = callElement.Element("callCorrelator")?.Value;
        // bool.Parse at the conference setup accepts "true" or "false" in any case; any other text
        // in locked throws a FormatException.
        var supportsLocking = callElement.Element("locked")?.Value ?? "False"; // Seems to be false by default in newer versions (2.9 - 16/09/21)
        var start = callElement.Element("callStart")?.Value;
        var isAdhocCall = false;

        // Handle ad-hoc meetings
        if (string.IsNullOrEmpty(name)) { name = "Ad-hoc call"; isAdhocCall = true; }

        // Stored as VMRId; null when the call has no coSpace element.
        var cospace = callElement.Element("coSpace")?.Value;

        var conference = new Conference();

        conference.AddBridgeId(Bridge.Id);
        conference.Id = id;
        conference.ClusteredId = clusteredId;
        conference.Name = name;
        // Key is set to the same id as Id, so both identify the call on this bridge, while
        // ClusteredId carries the callCorrelator.
        conference.Key = id;
        conference.VMRId = cospace;
        conference.IsAdhocCall = isAdhocCall;
        conference.SupportsSpeakerControl = Bridge.SupportsSpeakerManagement;
        conference.SupportsCamControl = Bridge.SupportsCameraManagement;
        conference.SupportsMicControl = Bridge.SupportsMicManagement;
        conference.ConferenceDetailsLoaded = false;
        conference.IsLocked = bool.Parse(supportsLocking);
        conference.SupportsLockingControl = Bridge.SupportsLockingControl;
        // These flags and the McuName are fixed for every call parsed here, whatever the bridge
        // reports.
        conference.SupportsDialOutBandwidth = true;
        conference.NodeOverride = null;
        conference.IsMCUMeeting = true;
        conference.McuName = "Cisco";

        // Check for 2.9 and later versions that support onlyStatusInfo param and include duration info in response (2.9 - 16/09/21)
        var callStart = callElement.Element("durationSeconds");
        if (callStart != null)
        {
            // Call start variable contains duration in seconds from Call start. To calculate the start time of the meeting the number of seconds is simply subtracted from Datetime.UtcNow and the parameter "DurationSeconds" is set with the parsed value of the current duration.
            conference.DurationSeconds = int.Parse(callStart.Value);
            // Example: durationSeconds 62 sets Start to 62 seconds before now;
            // ConferenceDetailsLoaded becomes true only on this path.
            conference.Start = DateTime.UtcNow.AddSeconds(conference.DurationSeconds * -1);
            conference.ConferenceDetailsLoaded = true;
        }

        // Each conference gets its own copy of the bridge's layout entries.
        foreach (var layout in Bridge.layouts)
        {
            conference.AvailableLayouts.Add(layout.Key, layout.Value);
        }

        return conference;
    }




    public List<Participant> ParseCallLegs(string xml)
    {
        return ParseCallLegs(XDocument.Parse(xml));
    }

    public List<Participant> ParseCallLegs(XDocument xmlDoc)
    {
        var allParticipants = new List<Participant>();

        // Descendants finds callLeg elements at any depth; legs with a missing or empty call
        // element are skipped without a detail request.
        foreach (var cl in xmlDoc.Descendants("callLeg"))
        {
            if (!string.IsNullOrEmpty(cl.Element("call")?.Value))
            {
                // One blocking detail request per qualifying leg, made in document order.
                var xmlWithDetails = Bridge.GetCallLegWithDetails(cl).GetAwaiter().GetResult();
                // ParseCallLeg returns null for distribution links, and that null is added as is,
                // so callers of this list must allow null entries.
                allParticipants.Add(ParseCallLeg(xmlWithDetails));
            }
        }
        return allParticipants;
    }

    public Participant ParseCallLeg(string xml)
    {
        // Element on the document matches only a root named callLeg; any other root passes null
        // on, and ParseCallLeg then fails on its first attribute read.
        return ParseCallLeg(XDocument.Parse(xml).Element("callLeg"));
    }

    public Participant ParseCallLeg(XElement callLegElement)
    {
        var participant = new Participant();

        var id = callLegElement.Attribute("id")?.Value;
        var callId = callLegElement.Element("call")?.Value;
        var name = callLegElement.Element("name")?.Value;
        var remoteParty = callLegElement.Element("remoteParty")?.Value;
        var direction = callLegElement.Element("direction")?.Value;
        // DestinationAddress
        var localAddress = callLegElement.Element("localAddress")?.Value;
        var subType = callLegElement.Element("subType")?.Value;

        // Filter out special participants (e.g. gateway links)
        if (subType == "distributionLink")
        {
            // Distribution links are not real participants, so no Participant is built for them.
            return null;
        }

        // Configuration
        var configuration = callLegElement.Element("configuration");
        // Receive-side audio mute maps to MicMuted, transmit-side audio mute to SpeakersMuted and
        // receive-side video mute to CamMuted; absent values mean unmuted, and non-boolean text
        // throws.
        var micMuted = bool.Parse(configuration?.Element("rxAudioMute")?.Value ?? "false");
        var speakersMuted = bool.Parse(configuration?.Element("txAudioMute")?.Value ?? "false");
        var camMuted = bool.Parse(configuration?.Element("rxVideoMute")?.Value ?? "false");
        // Presentation state is not read from the XML, so PresentationOn is always false here.
        var presentationOn = false;

        // Status
        var status = callLegElement.Element("status");
        // Defaulting to "0" keeps the later int.Parse valid when the status block or its duration
        // is missing.
        var durationSeconds = status?.Element("durationSeconds")?.Value ?? "0";
        var layout = status?.Element("layout")?.Value;
        var state = status?.Element("state")?.Value;
        var groupId = status?.Element("groupId")?.Value;

        // Video TX
        var videoTx = status?.Element("txVideo");
        // Media statistics stay as strings and are never parsed, with "0.0" for packet loss and
        // "0" for the others when absent.
        var videoTxPacketLoss = videoTx?.Element("packetLossPercentage")?.Value ?? "0.0";
        var videoTxJitter = videoTx?.Element("jitter")?.Value ?? "0";
        var videoTxRoundTripTime = videoTx?.Element("roundTripTime")?.Value ?? "0";
        var videoTxBitRate = videoTx?.Element("bitRate")?.Value ?? "0";

        // Video RX
        var videoRx = status?.XPathSelectElement("rxVideo");
        var videoRxPacketLoss = videoRx?.Element("packetLossPercentage")?.Value ?? "0.0";
        var videoRxJitter = videoRx?.Element("jitter")?.Value ?? "0";
        var videoRxBitRate = videoRx?.Element("bitRate")?.Value ?? "0";

        // Audio TX
        var audioTx = status?.Element("txAudio");
        var audioTxPacketLoss = audioTx?.Element("packetLossPercentage")?.Value ?? "0.0";
        var audioTxJitter = audioTx?.Element("jitter")?.Value ?? "0";
        var audioTxRoundTripTime = audioTx?.Element("roundTripTime")?.Value ?? "0";
        var audioTxBitRate = audioTx?.Element("bitRate")?.Value ?? "0";

        // Audio RX
        var audioRx = status?.Element("rxAudio");
        var audioRxPacketLoss = audioRx?.Element("packetLossPercentage")?.Value ?? "0.0";
        var audioRxJitter = audioRx?.Element("jitter")?.Value ?? "0";
        var audioRxBitRate = audioRx?.Element("bitRate")?.Value ?? "0";

        // Node is the bridge's Name, not its Id, which goes into BridgeId.
        participant.BridgeId = Bridge.Id;
        participant.Id = id;
        participant.ConferenceKey = callId;
        // The participant key is the leg's groupId, so legs sharing a group share a
        // ParticipantKey; it is null when status lacks groupId.
        participant.ParticipantKey = groupId;
        participant.Name = name;
        participant.Address = remoteParty;
        participant.Node = Bridge.Name;
        // Both connected and onHold count as connected; any other state, or none, gives false.
        participant.IsConnected = (state == "connected" || state == "onHold");
        participant.Direction = direction;
        participant.DurationSeconds = int.Parse(durationSeconds);
        // Example: a durationSeconds of 120 gives a Start two minutes before the parse time.
        participant.Start = DateTime.UtcNow.AddSeconds(-1 * participant.DurationSeconds);
        participant.MicMuted = micMuted;
        participant.SpeakersMuted = speakersMuted;
        participant.CamMuted = camMuted;
        participant.PresentationOn = presentationOn;
        participant.Layout = layout;
        participant.SupportsSpeakerControl = Bridge.SupportsSpeakerManagement;
        participant.SupportsCamControl = Bridge.SupportsCameraManagement;
        participant.SupportsMicControl = Bridge.SupportsMicManagement;
        participant.DestinationAddress = localAddress;
        participant.VideoTx_PacketLoss = videoTxPacketLoss;
        participant.VideoTx_Jitter = videoTxJitter;
        participant.VideoTx_RoundTrip = videoTxRoundTripTime;
        participant.VideoTx_BitRate = videoTxBitRate;
        participant.VideoRx_PacketLoss = videoRxPacketLoss;
        participant.VideoRx_Jitter = videoRxJitter;
        participant.VideoRx_BitRate = videoRxBitRate;
        participant.AudioTx_PacketLoss = audioTxPacketLoss;
        participant.AudioTx_Jitter = audioTxJitter;
        participant.AudioTx_RoundTrip = audioTxRoundTripTime;
        participant.AudioTx_BitRate = audioTxBitRate;
        participant.AudioRx_PacketLoss = audioRxPacketLoss;
        participant.AudioRx_Jitter = audioRxJitter;
        participant.AudioRx_BitRate = audioRxBitRate;
        // Details count as loaded only when a status element was present; without one, every
        // metric above holds its default.
        participant.ParticipantDetailsLoaded = status != null;

        return participant;
    }
}
