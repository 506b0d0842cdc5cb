/*
 * A mutable model of one conference collected from a bridge, with its identifiers, capability
 * flags, participants, bridge ids, dial-out options and layouts. Timing is a snapshot: Start and
 * DurationSeconds are taken at CacheTime, and the GetCalculated methods move them forward by the
 * time elapsed since then. Clone builds a new instance with its own collections, and the
 * ConferenceComparer statics give equality by Id, Name or Key for sets, dictionaries or Distinct.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;

namespace DorviLia.ConferenceControl.Models
{
    [DebuggerDisplay("{Id} {Key} {ClusteredId} {Name}")]
    public class Conference
    {
        public string Id { get; set; }
        public string ClusteredId { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public string VMRId { get; set; }

        public string? Uri { get; set; }

        public DateTime Start { get; set; }
        public int DurationSeconds { get; set; }
        public bool IsAdhocCall { get; set; }
        public bool IsGatewayCall { get; set; }
        public string? McuName { get; set; }

        public DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum MeetingType { get; set; }
        public bool SupportsMicControl { get; set; }
        public bool SupportsSpeakerControl { get; set; }
        public bool SupportsCamControl { get; set; }
        public bool ConferenceDetailsLoaded { get; set; }
        public bool ParticipantsLoaded { get; set; }
        public bool IsLocked { get; set; }
        public bool SupportsLockingControl { get; set; }
        public bool SupportsDialOutBandwidth { get; set; }
        /// <summary>
        /// Parsed Acano calls set this to null explicitly.
        /// </summary>
        public string NodeOverride { get; set; }
        /// <summary>
        /// Get-only lists and dictionaries are never replaced; callers fill the existing instance,
        /// and Clone copies their entries.
        /// </summary>
        public List<Participant> Participants { get; } = new List<Participant>();
        public List<string> BridgeIds { get; } = new List<string>();
        public SynergyControlMeeting ScheduledMeeting { get; set; }
        /// <summary>
        /// Derived on each read: true exactly when a ScheduledMeeting object is attached.
        /// </summary>
        public bool IsScheduledMeeting { get { return ScheduledMeeting != null; } }


        public Dictionary<string, string> AvailableDialOutNodes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> AvailableDialOutProtocols { get; } = new Dictionary<string, string>();
        public List<Conference> MergedConferences { get; } = new List<Conference>();

        /// <summary>
        /// Is this meeting hosted by an external MCU (currently only Cisco Acano Calllegs)
        /// </summary>
        public bool IsMCUMeeting { get; set; }
        /// <summary>
        /// Set once when the object is constructed; both GetCalculated methods measure elapsed time
        /// from here, so it marks when Start and DurationSeconds were valid.
        /// </summary>
        public DateTime CacheTime = DateTime.UtcNow;

        public string Layout { get; set; }
        public Dictionary<string, string> AvailableLayouts { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Shifts the stored Start by the time since CacheTime; for example, cached 30 seconds ago,
        /// a Start of 12:00:00 is returned as 12:00:30.
        /// </summary>
        public DateTime GetCalculatedStart()
        {
            return Start.Add(DateTime.UtcNow - CacheTime);
        }
        /// <summary>
        /// Adds whole elapsed seconds to the snapshot; with DurationSeconds 62 and CacheTime 30.7
        /// seconds ago this returns 92, the fraction being truncated by the int cast.
        /// </summary>
        public int GetCalculatedDurationSeconds()
        {
            return DurationSeconds + (int)(DateTime.UtcNow - CacheTime).TotalSeconds;
        }

        /// <summary>
        /// Each id goes through AddBridgeId, so duplicates in the input or already in the list are
        /// dropped and first-seen order is kept.
        /// </summary>
        public void AddBridgeIds(IEnumerable<string> bridgeIds)
        {
            foreach (var bridgeId in bridgeIds)
            {
                AddBridgeId(bridgeId);
            }
        }

        /// <summary>
        /// Uses a linear Contains on the list with ordinal string equality, so ids differing only
        /// in case are both kept.
        /// </summary>
        public void AddBridgeId(string bridgeId)
        {
            if (!BridgeIds.Contains(bridgeId))
            {
                BridgeIds.Add(bridgeId);
            }
        }

        /// <summary>
        /// Scalar fields are copied one by one; CacheTime is not, so the clone gets the time of
        /// cloning and its calculated start and duration count from that moment.
        /// </summary>
        public Conference Clone()
        {
            var newConference = new Conference
            {
                Id = Id,
                ClusteredId = ClusteredId,
                Name = Name,
                Key = Key,
                VMRId = VMRId,
                Uri = Uri,
                Start = Start,
                DurationSeconds = DurationSeconds,
                IsAdhocCall = IsAdhocCall,
                IsGatewayCall = IsGatewayCall,
                SupportsCamControl = SupportsCamControl,
                SupportsSpeakerControl = SupportsSpeakerControl,
                SupportsMicControl = SupportsMicControl,
                ConferenceDetailsLoaded = ConferenceDetailsLoaded,
                ParticipantsLoaded = ParticipantsLoaded,
                IsLocked = IsLocked,
                SupportsLockingControl = SupportsLockingControl,
                SupportsDialOutBandwidth = SupportsDialOutBandwidth,
                NodeOverride = NodeOverride,
                IsMCUMeeting = IsMCUMeeting,
                McuName = McuName,
                MeetingType = MeetingType,
                ScheduledMeeting = ScheduledMeeting,
                Layout = Layout
            };

            // Participants, merged conferences and ScheduledMeeting are copied as references: the
            // lists are new, but the objects in them are shared with the source.
            newConference.Participants.AddRange(Participants);
            newConference.BridgeIds.AddRange(BridgeIds);

            // Dictionaries are rebuilt entry by entry so edits to the clone's dictionaries do not
            // reach the source; Add cannot collide because the keys come from a dictionary.
            foreach (var availableDialOutNode in AvailableDialOutNodes)
            {
                newConference.AvailableDialOutNodes.Add(availableDialOutNode.Key, availableDialOutNode.Value);
            }

            foreach (var availableDialOutProtocol in AvailableDialOutProtocols)
            {
                newConference.AvailableDialOutProtocols.Add(availableDialOutProtocol.Key, availableDialOutProtocol.Value);
            }

            newConference.MergedConferences.AddRange(MergedConferences);

            foreach (var availableLayout in AvailableLayouts)
            {
                newConference.AvailableLayouts.Add(availableLayout.Key, availableLayout.Value);
            }

            return newConference;
        }
    }

    /// <summary>
    /// Shared comparer instances, one per identifying field, so callers need not create their own.
    /// </summary>
    public static class ConferenceComparer
    {
        public static IEqualityComparer<Conference> Id = new ConferenceIdComparer();
        public static IEqualityComparer<Conference> Name = new ConferenceNameComparer();
        public static IEqualityComparer<Conference> Key = new ConferenceKeyComparer();
    }

    /// <summary>
    /// Equality uses string ==, which is ordinal and case-sensitive; two null Ids compare equal,
    /// but GetHashCode calls Id.GetHashCode and so needs a non-null Id.
    /// </summary>
    public class ConferenceIdComparer : IEqualityComparer<Conference>
    {
        public bool Equals(Conference? x, Conference? y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(Conference obj)
        {
            return obj.Id.GetHashCode();
        }
    }

    /// <summary>
    /// Same contract as the Id comparer, applied to Name: ordinal equality, and a non-null Name is
    /// needed for hashing.
    /// </summary>
    public class ConferenceNameComparer : IEqualityComparer<Conference>
    {
        public bool Equals(Conference? x, Conference? y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(Conference obj)
        {
            return obj.Name.GetHashCode();
        }
    }

    /// <summary>
    /// Same contract, applied to Key; for conferences built by AcanoXmlParser, Key equals Id, so
    /// this comparer and the Id comparer agree on them.
    /// </summary>
    public class ConferenceKeyComparer : IEqualityComparer<Conference>
    {
        public bool Equals(Conference? x, Conference? y)
        {
            return x.Key == y.Key;
        }

        public int GetHashCode(Conference obj)
        {
            return obj.Key.GetHashCode();
        }
    }
}
