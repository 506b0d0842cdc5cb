/*
 * Display-side shapes for participants. ParticipantViewModel copies the identifying, state and
 * capability fields from a cached Participant, taking the duration through
 * GetCalculatedDurationSeconds so it includes time since caching. ParticipantStatisticsViewModel
 * copies the audio and video statistics strings. ParticipantIdComparer treats participants as
 * equal when their Id strings are equal, and ParticipantComparer.Id is a shared instance of it.
 * ResourceAsParticipantData uses nullable fields so an unknown state stays distinct from false,
 * and fills itself from endpoint status data.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.ConferenceControl.Models
{
    public class ParticipantViewModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Node { get; set; }
        public int DurationSeconds { get; set; }
        public DateTime Start { get; set; }
        public string Direction { get; set; }
        public bool IsConnected { get; set; }
        public bool MicMuted { get; set; }
        public bool SpeakersMuted { get; set; }
        public bool CamMuted { get; set; }
        public bool PresentationOn { get; set; }
        public string Layout { get; set; }
        public bool SupportsMicControl { get; set; }
        public bool SupportsSpeakerControl { get; set; }
        public bool SupportsCamControl { get; set; }
        /// <summary>
        /// Not set by the Participant constructor, so these stay false and 0 unless assigned
        /// afterwards.
        /// </summary>
        public bool HasPeopleCount { get; set; }
        public int PeopleCount { get; set; }

        /// <summary>
        /// Leaves every property at its default value.
        /// </summary>
        public ParticipantViewModel() { }

        public ParticipantViewModel(Participant participant)
        {
            Id = participant.Id;
            Name = participant.Name;
            Address = participant.Address;
            // Duration includes the time since the snapshot was cached, but Start below is copied
            // as stored rather than through GetCalculatedStart.
            DurationSeconds = participant.GetCalculatedDurationSeconds();
            Node = participant.Node;
            Start = participant.Start;
            Direction = participant.Direction;
            IsConnected = participant.IsConnected;
            MicMuted = participant.MicMuted;
            SpeakersMuted = participant.SpeakersMuted;
            CamMuted = participant.CamMuted;
            PresentationOn = participant.PresentationOn;
            Layout = participant.Layout;
            SupportsMicControl = participant.SupportsMicControl;
            SupportsCamControl = participant.SupportsCamControl;
            SupportsSpeakerControl = participant.SupportsSpeakerControl;
        }
    }

    public class ParticipantStatisticsViewModel
    {
        /// <summary>
        /// These defaults are replaced in the type's only constructor, which assigns all fourteen
        /// properties, so the values always come from the Participant.
        /// </summary>
        public string VideoTx_PacketLoss { get; set; } = "?";
        public string VideoTx_Jitter { get; set; } = "?";
        public string VideoTx_RoundTrip { get; set; } = "?";
        public string VideoTx_BitRate { get; set; } = "";

        public string VideoRx_PacketLoss { get; set; } = "?";
        public string VideoRx_Jitter { get; set; } = "?";
        public string VideoRx_BitRate { get; set; } = "";

        public string AudioTx_PacketLoss { get; set; } = "?";
        public string AudioTx_Jitter { get; set; } = "?";
        public string AudioTx_RoundTrip { get; set; } = "?";
        public string AudioTx_BitRate { get; set; } = "";

        public string AudioRx_PacketLoss { get; set; } = "?";
        public string AudioRx_Jitter { get; set; } = "?";
        public string AudioRx_BitRate { get; set; } = "";

        /// <summary>
        /// participant must be non-null; each string is copied as is, including the "?" and empty
        /// defaults a Participant starts with.
        /// </summary>
        public ParticipantStatisticsViewModel(Participant participant)
        {
            VideoTx_PacketLoss = participant.VideoTx_PacketLoss;
            VideoTx_Jitter = participant.VideoTx_Jitter;
            VideoTx_RoundTrip = participant.VideoTx_RoundTrip;
            VideoTx_BitRate = participant.VideoTx_BitRate;
            VideoRx_PacketLoss = participant.VideoRx_PacketLoss;
            VideoRx_Jitter = participant.VideoRx_Jitter;
            VideoRx_BitRate = participant.VideoRx_BitRate;
            AudioTx_PacketLoss = participant.AudioTx_PacketLoss;
            AudioTx_Jitter = participant.AudioTx_Jitter;
            AudioTx_RoundTrip = participant.AudioTx_RoundTrip;
            AudioTx_BitRate = participant.AudioTx_BitRate;
            AudioRx_PacketLoss = participant.AudioRx_PacketLoss;
            AudioRx_Jitter = participant.AudioRx_Jitter;
            AudioRx_BitRate = participant.AudioRx_BitRate;
        }
    }

    public static class ParticipantComparer
    {
        /// <summary>
        /// Shared comparer instance, e.g. for Distinct or Except over participant lists.
        /// </summary>
        public static ParticipantIdComparer Id = new ParticipantIdComparer();
    }

    public class ParticipantIdComparer : IEqualityComparer<Participant>
    {
        /// <summary>
        /// Ordinal comparison of Id alone, so two participants with Id "7" and different addresses
        /// count as equal; a null argument throws NullReferenceException.
        /// </summary>
        public bool Equals(Participant x, Participant y)
        {
            return x.Id == y.Id;
        }

        /// <summary>
        /// Hashes only Id to stay consistent with Equals; a null Id throws NullReferenceException.
        /// </summary>
        public int GetHashCode(Participant obj)
        {
            return obj.Id.GetHashCode();
        }
    }

    /// <summary>
    /// This Participant object is expected to contain more or less the same information contained in ParticipantViewModel.
    /// </summary>
    public class ResourceAsParticipantData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string DestinationAddress { get; set; }

        public DateTime? Start { get; set; }

        public int? DurationSeconds { get; set; }

        public string Direction { get; set; }

        public bool? IsConnected { get; set; }

        public bool? MicMuted { get; set; }

        public bool? SpeakersMuted { get; set; }

        public bool? CamMuted { get; set; }

        /// <summary>
        /// Mic and dial control start on and speaker and camera control off;
        /// CopyFromEndpointsStatusData sets the same four values again.
        /// </summary>
        public bool? SupportsMicControl { get; set; } = true;

        public bool? SupportsSpeakerControl { get; set; } = false;

        public bool? SupportsCamControl { get; set; } = false;
        public bool? SupportsDialControl { get; set; } = true;
        public bool? IsReadOnly { get; set; }

        public bool? HasPeopleCount { get; set; }
        public int? CurrentCallId { get; set; }
        public DateTime? CallConnectedAt { get; set; }

        /// <summary>
        /// A null argument leaves the object unchanged.
        /// </summary>
        public void CopyFromEndpointsStatusData(Appliance.Core.Library.Models.Core.EndpointStatusData endpointStatusData)
        {
            if (endpointStatusData == null)
            {
                return;
            }

            // Connected means a non-empty current call URI; an empty or null URI gives false.
            this.IsConnected = !String.IsNullOrEmpty(endpointStatusData.CurrentCallUri);
            this.MicMuted = endpointStatusData.MicrophonesMute;
            // When the direction is unknown, the previous Direction value is kept.
            if (endpointStatusData.CallDirectionOutgoing != null)
            {
                this.Direction = endpointStatusData.CallDirectionOutgoing.GetValueOrDefault() ? "Outgoing" : "Incoming";
            }
            
            this.DestinationAddress = endpointStatusData.CurrentCallUri;
            this.CallConnectedAt = endpointStatusData.CallConnectedAt;
            // Seconds since the call connected, e.g. a connection 90.6 s before UtcNow gives 90;
            // without a connect time the old DurationSeconds stays.
            if (endpointStatusData.CallConnectedAt != null)
                this.DurationSeconds = (int)(DateTime.UtcNow - endpointStatusData.CallConnectedAt).Value.TotalSeconds;
            this.CurrentCallId = endpointStatusData.CurrentCallId;
            this.SupportsMicControl = true;
            this.SupportsDialControl = true;
            this.HasPeopleCount = endpointStatusData.PeopleCounterPresent;
            this.SupportsCamControl = false;
            this.SupportsSpeakerControl = false;
            
        }

        /// <summary>
        /// New instance with each listed property copied; these are strings and nullable value
        /// types, so the copy shares no mutable state with the source.
        /// </summary>
        public ResourceAsParticipantData Clone()
        {
            var newCopy = new ResourceAsParticipantData();
            newCopy.Id = this.Id;
            newCopy.IsConnected = this.IsConnected;
            newCopy.IsReadOnly = this.IsReadOnly;
            newCopy.MicMuted = this.MicMuted;
            newCopy.Name = this.Name;
            newCopy.SpeakersMuted = this.SpeakersMuted;
            newCopy.Start = this.Start;
            newCopy.SupportsCamControl = this.SupportsCamControl;
            newCopy.SupportsMicControl = this.SupportsMicControl;
            newCopy.SupportsSpeakerControl = this.SupportsSpeakerControl;
            newCopy.Address = this.Address;
            newCopy.CamMuted = this.CamMuted;
            newCopy.DestinationAddress = this.DestinationAddress;
            newCopy.Direction = this.Direction;
            newCopy.DurationSeconds = this.DurationSeconds;
            newCopy.HasPeopleCount = this.HasPeopleCount;
            newCopy.CurrentCallId = this.CurrentCallId;
            newCopy.CallConnectedAt = this.CallConnectedAt;
            return newCopy;
        }
    }
}
