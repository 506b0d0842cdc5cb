/*
 * Contract for one conferencing bridge, identified by Id and Name and created from a BridgeConfig
 * by IBridgeFactory. It covers reading conferences and participants, and starting, closing and
 * locking conferences. It also covers inviting, disconnecting and muting participants, changing
 * layouts and looking up dial-out nodes.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Core.Library.Helpers;

namespace DorviLia.ConferenceControl.Models.Bridge;

public interface IBridge
{
    string Id { get; }
    string Name { get; }

    Task<Conference> GetConferenceAsync(string ConferenceId);
    Task<List<Conference>> GetConferencesAsync();
    Task<List<Conference>> GetConferenceOverviewAsync();
    Task<List<Participant>> GetParticipantOverviewAsync();
    Task<Participant> GetParticipantDetailsAsync(string participantId);
    Task SetConferenceLockAsync(string conferenceId, bool locked);
    Task<List<Participant>> GetConferenceParticipantsAsync(string ConferenceId, string ConferenceName);
    Task<string> ConferenceStartAsync(string VMRId, string VMRName);
    Task ConferenceCloseAsync(string ConferenceId, string ConferenceName);

    Task ParticipantInviteAsync(string ConferenceId,
    string ConferenceName,
    string Uri,
    string Bandwidth,
    string Node,
    string Protocol,
    string ConfCallDestination,
    BasicmeetingtypeEnum MeetingType);
    
    Task ParticipantDisconnectAsync(string ParticipantId);
    Task ParticipantMicAsync(string ParticipantId, bool Active);
    Task ParticipantSpeakerAsync(string ParticipantId, bool Active);
    Task ParticipantVideoAsync(string ParticipantId, bool Active);

    Task ConferenceLayoutAsync(ConferenceLayoutParams conferenceLayoutParams);

    Task<Dictionary<string, string>> GetDialOutNodesAsync();

    /// <summary>
    /// Capability flags describing what this bridge handles, such as SupportsMicManagement for
    /// ParticipantMicAsync, so callers can check them before using the matching operations.
    /// </summary>
    bool SupportsLayoutManagement { get; }
    bool SupportsMicManagement { get; }
    bool SupportsSpeakerManagement { get; }
    bool SupportsCameraManagement { get; }
    bool SupportsNodeDiscovery { get; }
    bool SupportsLockingControl { get; }
    bool ConferenceNameRequired { get; }
    bool ParticipantOverviewIsSufficient { get; }
    bool ParticipantContainsStatistics { get; }
}
