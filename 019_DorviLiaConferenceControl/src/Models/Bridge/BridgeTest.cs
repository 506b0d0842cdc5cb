/*
 * Simulates a conferencing bridge entirely in memory for IBridge consumers. The constructor reads
 * conference and participant counts from the hostname and seeds the conference dictionary. Each
 * read call refreshes that state by syncing with TestDataContainer.ScheduledMeetings and
 * recomputing durations, then returns field-by-field copies. Control calls change the stored
 * participants directly: invitations add unconnected participants that FixDurations connects after
 * a dialing delay, disconnects remove participants and drop empty conferences, and mute calls set
 * flags.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using SynergyGatsby.Jalapeno;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.Models.Bridge;

/// <summary>
/// Bridgeless test implementation of Bridge
/// To test as many situations as possible, modifies itself over time by creating new conferences and participants
/// and by adding durations. There are "magic" values that can configure number of conferences and participants.
/// When a bridge hostname is set to format "http[s]://{NUM1}:{NUM2}, numConferences will be set to NUM1,
/// and numParticipantsPerConference will be set to NUM2.
/// </summary>
public class BridgeTest : IBridge
{
    /// <summary>
    /// Shared by Init and CheckScheduledMeetings to spread out start times.
    /// </summary>
    private readonly Random rng = new Random();
    /// <summary>
    /// Keyed by conference Id. Seeded ids run from "1" to numConferences and scheduled ones carry
    /// an "id_" prefix, so the two sets never clash.
    /// </summary>
    private readonly ConcurrentDictionary<string/*conferenceId*/, Conference> conferences = new ConcurrentDictionary<string, Conference>();
    private int numConferences = 50;
    private int numParticipantPerConference = 5;
    /// <summary>
    /// Seconds an invited participant stays unconnected before FixDurations connects it.
    /// </summary>
    private int participantDialingDurationSeconds = 10;

    /// <summary>
    /// Create a new Bridge, use hostname to parse params
    /// </summary>
    /// <param name="id"></param>
    /// <param name="name"></param>
    /// <param name="hostname"></param>
    public BridgeTest(string id, string name, string hostname)
    {
        this.Id = id;
        this.Name = name;

        var match = Regex.Match(hostname, @"https?://(\d+):(\d+)");
        if (match.Success)
        {
            if (int.TryParse(match.Groups[1].Value, out int globalNumConferences))
            {
                this.numConferences = globalNumConferences;
            }

            if (int.TryParse(match.Groups[2].Value, out int globalNumParticipantPerConference))
            {
                this.numParticipantPerConference = globalNumParticipantPerConference;
            }
        }

        // Seeding has to come after parsing so that the counts from the hostname are used.
        Init();
    }

    public string Id {get;}

    public string Name {get;}

    /// <summary>
    /// Create some conferences and participants
    /// </summary>
    private void Init()
    {   
        // Each conference starts 60 to 3659 seconds before now, since Next(3600) yields 0 to 3599.
        for (int confNum = 1; confNum <= this.numConferences; confNum++)
        {
            var conference = new Conference
            {
                Id = confNum.ToString(),
                Key = confNum.ToString(),
                Name = "Test Conference " + confNum,
                Start = DateTime.UtcNow.AddSeconds(-1 * (60 + this.rng.Next(3600))),
                BridgeIds = { this.Id },
                SupportsMicControl = this.SupportsMicManagement,
                SupportsCamControl = this.SupportsCameraManagement,
                SupportsSpeakerControl = this.SupportsSpeakerManagement,
                SupportsLockingControl = this.SupportsLockingControl,
            };

            for (int pNum = 1; pNum <= numParticipantPerConference; pNum++)
            {
                // Ids and addresses join the conference and participant numbers; e.g. conference
                // 3, participant 2 gets Id "32". Start is a random point between the conference
                // start and now.
                var p = new Participant()
                {
                    ConferenceKey = confNum.ToString(),
                    Name = $"Participant {confNum}{pNum}",
                    Id = $"{confNum}{pNum}",
                    Address = $"{confNum}{pNum}@participants.example",
                    Start = conference.Start.AddSeconds(rng.Next((int)(DateTime.UtcNow - conference.Start).TotalSeconds)),
                    IsConnected = true,
                    BridgeId = this.Id,
                    SupportsMicControl = this.SupportsMicManagement,
                    SupportsCamControl = this.SupportsCameraManagement,
                    SupportsSpeakerControl = this.SupportsSpeakerManagement

                };
                
                conference.Participants.Add(p);
            }

            this.conferences.TryAdd(conference.Id, conference);
        }
    }

    /// <summary>
    /// Re-check meetings - remove those that are over and add new ones that haven't started yet
    /// </summary>
    private void CheckScheduledMeetings()
    {
        // Rows map to the key "id_" plus the row Id. A stored conference is removed once its
        // EndTime has passed, and an absent one is added only while now lies between StartTime and
        // EndTime. Seeded conferences are never touched here. A running scheduled conference that
        // ParticipantDisconnectAsync removed is added again on the next call.
        foreach (SynergyControlMeeting row in TestDataContainer.ScheduledMeetings)
        {
            string confId = "id_" + row.Id;

            // An EndTime equal to now already counts as over, while a StartTime equal to now
            // doesn't yet count as started.
            bool isOver = row.EndTime <= DateTime.UtcNow;
            bool hasStarted = row.StartTime < DateTime.UtcNow;

            bool exists = conferences.ContainsKey(confId);
            // If ended - remove
            if (exists)
            {
                if (isOver)
                {
                    this.conferences.TryRemove(confId, out _);
                }
            }
            else if (hasStarted && !isOver)
            {
                var conference = new Conference
                {
                    Id = confId,
                    Key = confId,
                    Name = row.VMRName,
                    Start = row.StartTime,
                    BridgeIds = { this.Id },
                    SupportsMicControl = this.SupportsMicManagement,
                    SupportsCamControl = this.SupportsCameraManagement,
                    SupportsSpeakerControl = this.SupportsSpeakerManagement,
                };

                // Each invitee becomes a connected participant with a fresh GUID id, so the ids
                // differ each time the conference is recreated.
                foreach (SynergyControlEmail invitee in row.Invitees)
                {
                    var participant = new Participant
                    {
                        ConferenceKey = conference.Key,
                        Name = "Participant " + invitee.Email,
                        Id = $"{Guid.NewGuid()}",
                        Address = invitee.Email,
                        Start = conference.Start.AddSeconds(rng.Next((int)(DateTime.UtcNow - conference.Start).TotalSeconds)),
                        IsConnected = true,
                        SupportsMicControl = this.SupportsMicManagement,
                        SupportsCamControl = this.SupportsCameraManagement,
                        SupportsSpeakerControl = this.SupportsSpeakerManagement
                    };

                    participant.BridgeId = this.Id;

                    conference.Participants.Add(participant);
                }

                this.conferences.TryAdd(conference.Id, conference);
            }
        }
    }

    /// <summary>
    /// Update start/durations for conferences and participants
    /// </summary>
    private void FixDurations()
    {
        foreach (Conference conference in this.conferences.Values)
        {
            // Durations are recomputed from Start on every call, so they grow between reads
            // without being accumulated.
            conference.DurationSeconds = (int)(DateTime.UtcNow - conference.Start).TotalSeconds;
            foreach (Participant participant in conference.Participants)
            {
                // A participant added by ParticipantInviteAsync stays unconnected for
                // participantDialingDurationSeconds. E.g. if it is invited at t, the first call
                // after t+10s marks it connected and resets Start to now, so its duration counts
                // from then.
                if (!participant.IsConnected && participant.Start.AddSeconds(this.participantDialingDurationSeconds) < DateTime.UtcNow)
                {
                    participant.Start = DateTime.UtcNow;
                    participant.IsConnected = true;
                }

                participant.DurationSeconds = (int)(DateTime.UtcNow - participant.Start).TotalSeconds;
            }
        }
    }

    /// <summary>
    /// Clone conference - overview
    /// </summary>
    /// <param name="conference"></param>
    /// <returns></returns>
    private Conference CloneOverview(Conference conference)
    {
        // The overview copy holds only identity, name and bridge ids; Start, duration and support
        // flags keep their defaults, and ConferenceDetailsLoaded is false.
        var result = new Conference
        {
            Id = conference.Id,
            Key = conference.Key,
            Name = conference.Name,
            ConferenceDetailsLoaded = false
        };

        // The bridge ids are appended to the new object's own list rather than the stored list
        // being assigned.
        result.BridgeIds.AddRange(conference.BridgeIds);
        return result;
    }

    /// <summary>
    /// Clone conference - details
    /// </summary>
    /// <param name="conference"></param>
    /// <returns></returns>
    private Conference Clone(Conference conference)
    {
        // The detail copy adds timing and the mic, camera and speaker support flags but carries no
        // participants; callers that need them add them separately.
        var result = new Conference
        {
            Id = conference.Id,
            Key = conference.Key,
            Name = conference.Name,
            Start = conference.Start,
            DurationSeconds = conference.DurationSeconds,
            ConferenceDetailsLoaded = true,
            SupportsMicControl = conference.SupportsMicControl,
            SupportsCamControl = conference.SupportsCamControl,
            SupportsSpeakerControl = conference.SupportsSpeakerControl,
        };

        result.BridgeIds.AddRange(conference.BridgeIds);
        return result;
    }

    /// <summary>
    /// Clone participant - overview
    /// </summary>
    /// <param name="participant"></param>
    /// <param name="conferenceId"></param>
    /// <returns></returns>
    private Participant CloneOverview(Participant participant, string conferenceId)
    {
        // Holds only identity, address and linkage; ConferenceKey comes from the argument, not
        // from the stored participant.
        return new Participant
        {
            Id = participant.Id,
            Name = participant.Name,
            Address = participant.Address,
            ConferenceKey = conferenceId,
            BridgeId = participant.BridgeId
        };
    }

    /// <summary>
    /// Clone participant - details
    /// </summary>
    /// <param name="participant"></param>
    /// <param name="conferenceId"></param>
    /// <returns></returns>
    private Participant Clone(Participant participant, string conferenceId)
    {
        // Copies state, mute flags and support flags; the statistics fields stay unset here and
        // are filled in by GetParticipantDetailsAsync.
        return new Participant
        {
            Id = participant.Id,
            Name = participant.Name,
            Address = participant.Address,
            ConferenceKey = conferenceId,
            BridgeId = participant.BridgeId,
            Start = participant.Start,
            IsConnected = participant.IsConnected,
            DurationSeconds = participant.DurationSeconds,
            CamMuted = participant.CamMuted,
            SpeakersMuted = participant.SpeakersMuted,
            MicMuted = participant.MicMuted,
            SupportsCamControl = participant.SupportsCamControl,
            SupportsSpeakerControl = participant.SupportsSpeakerControl,
            SupportsMicControl = participant.SupportsMicControl
        };
    }

    public Task<Conference> GetConferenceAsync(string ConferenceId)
    {
        // Not available on this bridge; callers get NotSupportedException.
        throw new NotSupportedException();
    }

    public Task<List<Conference>> GetConferencesAsync()
    {
        // The schedule sync must precede FixDurations so that newly added scheduled conferences
        // get a duration in this same call.
        this.CheckScheduledMeetings();
        this.FixDurations();
        return Task.FromResult(this.conferences.Values.Select(this.Clone).ToList());
    }

    public Task<List<Conference>> GetConferenceOverviewAsync()
    {
        this.CheckScheduledMeetings();
        this.FixDurations();
        // Same refresh as GetConferencesAsync, but returns overview copies.
        return Task.FromResult(this.conferences.Values.Select(this.CloneOverview).ToList());
    }

    public Task<List<Participant>> GetParticipantOverviewAsync()
    {
        // Unlike the conference calls, this doesn't sync with the schedule, so it lists the
        // participants of the conferences currently stored. Each copy's ConferenceKey is its
        // conference's Id.
        this.FixDurations();
        var list = new List<Participant>();
        foreach (Conference conference in this.conferences.Values)
        {
            list.AddRange(conference.Participants.Select(x => this.CloneOverview(x, conference.Id)));
        }

        return Task.FromResult(list);
    }

    public async Task<Participant> GetParticipantDetailsAsync(string participantId)
    {
        foreach (Conference conference in this.conferences.Values)
        {
            // SingleOrDefault throws if one conference holds two participants with this id; the
            // first conference that contains it wins.
            Participant participant = conference.Participants.SingleOrDefault(x => x.Id == participantId);
            if (participant != null)
            {
                var result = this.Clone(participant, conference.Id);
                // The statistics fields receive the fixed strings "1" to "14".
                result.VideoTx_PacketLoss = "1";
                result.VideoTx_Jitter = "2";
                result.VideoTx_RoundTrip = "3";
                result.VideoTx_BitRate = "4";

                result.VideoRx_PacketLoss = "5";
                result.VideoRx_Jitter = "6";
                result.VideoRx_BitRate = "7";

                result.AudioTx_PacketLoss = "8";
                result.AudioTx_Jitter = "9";
                result.AudioTx_RoundTrip = "10";
                result.AudioTx_BitRate = "11";

                result.AudioRx_PacketLoss = "12";
                result.AudioRx_Jitter = "13";
                result.AudioRx_BitRate = "14";

                // The answer arrives after a 500 ms delay, while the other calls complete at once.
                await Task.Delay(500);
                return result;
            }
        }

        // Reached when no stored conference holds the participant.
        throw new InvalidOperationException();
    }

    public Task<Conference?> GetConferenceDetailsAsync(string ConferenceId, string ConferenceName)
    {
        this.FixDurations();

        Conference result;
        // An unknown id leaves result null, and null is returned; ConferenceName is ignored.
        if (this.conferences.TryGetValue(ConferenceId, out result))
        {
            // Participants are copied before result is reassigned, because the detail clone has
            // none of its own; each copy's ConferenceKey is the conference Id.
            List<Participant> participants = result.Participants.Select(x => this.Clone(x, result.Id)).ToList();
            result = this.Clone(result);
            result.Participants.Clear();
            result.Participants.AddRange(participants);
        }

        return Task.FromResult(result);
    }

    public async Task<List<Participant>?> GetConferenceParticipantsAsync(string ConferenceId, string ConferenceName)
    {
        Conference? result = await this.GetConferenceDetailsAsync(ConferenceId, ConferenceName);
        // An unknown conference yields an empty list rather than null.
        return result?.Participants ?? new List<Participant>();
    }

    public Task<string?> ConferenceStartAsync(string VMRId, string VMRName)
    {
        throw new NotSupportedException();
    }

    public Task ConferenceCloseAsync(string ConferenceId, string ConferenceName)
    {
        throw new NotSupportedException();
    }

    public bool ConferenceStart(string VMRId, string VMRName, string StartAddress, string Bandwidth)
    {
        // The synchronous control methods report success without changing any state.
        return true;
    }

    public bool ConferenceClose(string ConferenceId, string ConferenceName)
    {
        return true;
    }

    public bool ParticipantInvite(string ConferenceId, string ConferenceName, string Uri, string Bandwidth)
    {
        return true;
    }

    public Task ParticipantInviteAsync(string ConferenceId, string ConferenceName, string Uri, string Bandwidth, string Node, string? Protocol, string? ConfCallDestination, BasicmeetingtypeEnum MeetingType)
    {
        // An unknown conference id does nothing. Node, protocol, bandwidth and meeting type are
        // ignored, and the new participant stays unconnected until FixDurations connects it.
        if (this.conferences.TryGetValue(ConferenceId, out var conference))
        {
            var participant = new Participant
            {
                ConferenceKey = conference.Key,
                Name = "Participant",
                Id = Guid.NewGuid().ToString(),
                Address = Uri,
                Start = DateTime.UtcNow,
                IsConnected = false,
                BridgeId = this.Id,
                SupportsMicControl = this.SupportsMicManagement,
                SupportsCamControl = this.SupportsCameraManagement,
                SupportsSpeakerControl = this.SupportsSpeakerManagement
            };
            
            conference.Participants.Add(participant);
        }

        return Task.CompletedTask;
    }

    public bool ParticipantDisconnect(string ConferenceId, string ConferenceName, string ParticipantId)
    {
        return true;
    }

    public Task ParticipantDisconnectAsync(string ParticipantId)
    {
        // Both loops iterate over ToList snapshots so that entries can be removed while iterating.
        // Every conference left without participants is dropped, including ones that had none
        // before this call.
        foreach (Conference conference in this.conferences.Values.ToList())
        {
            foreach (Participant participant in conference.Participants.ToList())
            {
                if (participant.Id == ParticipantId)
                {
                    conference.Participants.Remove(participant);
                }
            }

            if (!conference.Participants.Any())
            {
                this.conferences.TryRemove(conference.Id, out _);
            }
        }

        return Task.CompletedTask;
    }

    public bool ParticipantMic(string ParticipantId, bool Active)
    {
        return true;
    }

    /// <summary>
    /// Sets the flag to the inverse of Active on every participant with this id, in each
    /// conference; an unknown id changes nothing.
    /// </summary>
    public Task ParticipantMicAsync(string ParticipantId, bool Active)
    {
        foreach (Conference conference in this.conferences.Values)
        {
            var participant = conference.Participants.SingleOrDefault(x => x.Id == ParticipantId);
            if (participant != null)
            {
                participant.MicMuted = !Active;
            }
        }

        return Task.CompletedTask;
    }

    public bool ParticipantSpeaker(string ParticipantId, bool Active)
    {
        return true;
    }

    /// <summary>
    /// Same pattern as ParticipantMicAsync, applied to SpeakersMuted.
    /// </summary>
    public Task ParticipantSpeakerAsync(string ParticipantId, bool Active)
    {
        foreach (Conference conference in this.conferences.Values)
        {
            var participant = conference.Participants.SingleOrDefault(x => x.Id == ParticipantId);
            if (participant != null)
            {
                participant.SpeakersMuted = !Active;
            }
        }

        return Task.CompletedTask;
    }

    public bool ParticipantVideo(string ParticipantId, bool Active)
    {
        return true;
    }

    /// <summary>
    /// Same pattern, applied to CamMuted.
    /// </summary>
    public Task ParticipantVideoAsync(string ParticipantId, bool Active)
    {
        foreach (Conference conference in this.conferences.Values)
        {
            var participant = conference.Participants.SingleOrDefault(x => x.Id == ParticipantId);
            if (participant != null)
            {
                participant.CamMuted = !Active;
            }
        }

        return Task.CompletedTask;
    }

    public Task<Dictionary<string, string>?> GetDialOutNodesAsync()
    {
        // A single dial-out node, keyed by this bridge's Id with its Name as the value.
        return Task.FromResult(new Dictionary<string, string>
        {
            { this.Id, this.Name }
        })!;
    }

    public bool ParticipantLayout(string ParticipantId, string Layout)
    {
        return true;
    }

    /// <summary>
    /// Mic, speaker, camera and locking are reported as supported, and these flags set the Supports
    /// values on the conferences and participants created here; layout management and node
    /// discovery are not supported.
    /// </summary>
    public bool SupportsLayoutManagement => false;

    public bool SupportsMicManagement => true;

    public bool SupportsSpeakerManagement => true;

    public bool SupportsCameraManagement => true;

    public bool SupportsNodeDiscovery => false;

    public bool ConferenceNameRequired => false;

    public bool ParticipantOverviewIsSufficient => true;

    public bool ParticipantContainsStatistics => false;

    public bool SupportsLockingControl => true;

    public Task SetConferenceLockAsync(string conferenceId, bool locked)
    {
        // Locking is accepted but has no effect on the stored conferences.
        return Task.CompletedTask;
    }

    public Task ConferenceLayoutAsync(ConferenceLayoutParams confLayoutParams)
    {
        return null;
    }
}
