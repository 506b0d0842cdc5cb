/*
 * Cached snapshot of one call leg in a conference: addresses, nodes, control capabilities, mute
 * states and per-direction audio and video statistics. CacheTime records when the snapshot was
 * taken. The calculated getters add the time elapsed since then, so start and duration keep
 * advancing between updates of the stored values. Clone produces a separate object with the same
 * field values and the same CacheTime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DorviLia.ConferenceControl.Models
{
    /// <summary>
    /// Shows Id and Address in the debugger's variable views.
    /// </summary>
    [DebuggerDisplay("{Id} {Address}")]
    public class Participant
    {
        public string Id;
        public string ConferenceKey;
        public string ParticipantKey;
        public string BridgeId;
        public string Name;
        public string Address;
        public string DestinationAddress;
        public string SourceAddress;
        public string Node;
        public string MediaNode;
        public DateTime Start;
        public int DurationSeconds;

        public string Direction;
        
        public bool IsConnected;
        public bool MicMuted;
        public bool SpeakersMuted;
        public bool CamMuted;
        public bool PresentationOn;
        public string Layout;
        public bool SupportsMicControl;
        public bool SupportsSpeakerControl;
        public bool SupportsCamControl;
        public bool IsReadOnly;

        public int LicenseCount;

        /// <summary>
        /// Statistics start as "?" for loss, jitter and round trip and as an empty string for bit
        /// rates until values are filled in.
        /// </summary>
        public string VideoTx_PacketLoss = "?";
        public string VideoTx_Jitter = "?";
        public string VideoTx_RoundTrip = "?";
        public string VideoTx_BitRate = "";

        public string VideoRx_PacketLoss = "?";
        public string VideoRx_Jitter = "?";
        public string VideoRx_BitRate = "";

        public string AudioTx_PacketLoss = "?";
        public string AudioTx_Jitter = "?";
        public string AudioTx_RoundTrip = "?";
        public string AudioTx_BitRate = "";

        public string AudioRx_PacketLoss = "?";
        public string AudioRx_Jitter = "?";
        public string AudioRx_BitRate = "";

        public bool ParticipantDetailsLoaded;
        /// <summary>
        /// Start and DurationSeconds are read relative to this, so updating either without also
        /// updating CacheTime skews the calculated values.
        /// </summary>
        public DateTime CacheTime = DateTime.UtcNow;

        public DateTime GetCalculatedStart()
        {
            // Shifts Start forward by the time since caching, e.g. Start 10:00:00 cached 30 s ago
            // returns 10:00:30.
            return Start.Add(DateTime.UtcNow - CacheTime);
        }

        public int GetCalculatedDurationSeconds()
        {
            // DurationSeconds 120 cached 45.7 s ago returns 165; the elapsed part is truncated to
            // whole seconds.
            return DurationSeconds + (int)((DateTime.UtcNow - CacheTime).TotalSeconds);
        }

        /// <summary>
        /// Each instance gets its own list.
        /// </summary>
        public List<Participant> MergedParticipants = new List<Participant>();
    public Participant()
        {
        }

        /// <summary>
        /// Shallow copy of the listed fields. CacheTime is carried over, so the copy's calculated
        /// start and duration match the source's. Fields not listed, such as LicenseCount,
        /// IsReadOnly and MergedParticipants, keep their new-object defaults.
        /// </summary>
        public Participant Clone()
        {
            var participant = new Participant
            {
                Id = Id,
                ConferenceKey = ConferenceKey,
                ParticipantKey = ParticipantKey,
                BridgeId = BridgeId,
                Name = Name,
                Address = Address,
                DestinationAddress = DestinationAddress,
                SourceAddress = SourceAddress,
                Node = Node,
                MediaNode = MediaNode,
                Start = Start,
                DurationSeconds = DurationSeconds,
                Direction = Direction,
                IsConnected = IsConnected,
                MicMuted = MicMuted,
                SpeakersMuted = SpeakersMuted,
                CamMuted = CamMuted,
                PresentationOn = PresentationOn,
                Layout = Layout,
                SupportsMicControl = SupportsMicControl,
                SupportsSpeakerControl = SupportsSpeakerControl,
                SupportsCamControl = SupportsCamControl,
                VideoTx_PacketLoss = VideoTx_PacketLoss,
                VideoTx_Jitter = VideoTx_Jitter,
                VideoTx_RoundTrip = VideoTx_RoundTrip,
                VideoTx_BitRate = VideoTx_BitRate,
                VideoRx_PacketLoss = VideoRx_PacketLoss,
                VideoRx_Jitter = VideoRx_Jitter,
                VideoRx_BitRate = VideoRx_BitRate,
                AudioTx_PacketLoss = AudioTx_PacketLoss,
                AudioTx_Jitter = AudioTx_Jitter,
                AudioTx_RoundTrip = AudioTx_RoundTrip,
                AudioTx_BitRate = AudioTx_BitRate,
                AudioRx_PacketLoss = AudioRx_PacketLoss,
                AudioRx_Jitter = AudioRx_Jitter,
                AudioRx_BitRate = AudioRx_BitRate,
                ParticipantDetailsLoaded = ParticipantDetailsLoaded,
                CacheTime = CacheTime,
            };
            return participant;
        }
    }
}
