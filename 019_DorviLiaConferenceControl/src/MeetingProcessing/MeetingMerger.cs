/*
 * Folds several records of one meeting into a single conference, and inside it folds participant
 * records that describe the same endpoint. MergeConferences clones the first input, takes an id
 * generated from all input keys, unions bridge ids and dial-out nodes, and keeps the earliest
 * start. It then rebuilds the participants through MergeMatchingParticipants, which groups them
 * with IsParticipantsMatching and collapses each group with MergeParticipants.
 */
using Microsoft.Extensions.Logging;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.MeetingProcessing;

public class MeetingMerger
{
    public MeetingMerger(ILogger<MeetingMerger> logger, GeneratedIdCache generatedIdCache)
    {
        this.Logger = logger;
        this.GeneratedIdCache = generatedIdCache;
    }

    private ILogger<MeetingMerger> Logger { get; }

    private GeneratedIdCache GeneratedIdCache { get; }

    public Conference MergeConferences(params Conference[] conferences)
    {
        // At least two conferences are required; a single conference has to be handled by the
        // caller.
        if (conferences.Length < 2)
        {
            throw new ArgumentException();
        }

        var mergedConference = conferences[0].Clone();
        mergedConference.Id = this.GeneratedIdCache.GetGeneratedConferenceId(conferences.Select(x => x.Key).ToList());
        mergedConference.Key = mergedConference.Id;

        foreach (Conference conferenceToMerge in conferences)
        {
            mergedConference.AddBridgeIds(conferenceToMerge.BridgeIds);

            foreach (KeyValuePair<string, string> availableNode in conferenceToMerge.AvailableDialOutNodes)
            {
                // When several inputs list the same dial-out node key, the value from the first of
                // them in the array is kept.
                if (!mergedConference.AvailableDialOutNodes.ContainsKey(availableNode.Key))
                {
                    mergedConference.AvailableDialOutNodes.Add(availableNode.Key, availableNode.Value);
                }
            }

            // The earliest start that isn't DateTime.MinValue wins, and duration and CacheTime
            // follow it; e.g. starts of 10:05 (first input) and 10:00 give a merged start of 10:00
            // with the second conference's calculated duration.
            if (conferenceToMerge.Start != DateTime.MinValue && conferenceToMerge.Start < mergedConference.Start)
            {
                mergedConference.Start = conferenceToMerge.Start;
                mergedConference.DurationSeconds = conferenceToMerge.GetCalculatedDurationSeconds();
                mergedConference.CacheTime = DateTime.UtcNow;
            }

            mergedConference.MergedConferences.Add(conferenceToMerge);
        }

        // Participants of all inputs are pooled and re-merged, then each gets the new conference
        // Key. Unmatched participants are the inputs' own objects, so their ConferenceKey changes
        // inside the input conferences as well.
        mergedConference.Participants.Clear();
        mergedConference.Participants.AddRange(this.MergeMatchingParticipants(conferences.SelectMany(x => x.Participants)));
        mergedConference.Participants.ForEach(x => x.ConferenceKey = mergedConference.Key);

        return mergedConference;
    }

    /// <summary>
    /// For each participant not yet consumed, scans all the others and consumes those that match
    /// it. A group of two or more becomes one merged participant, and participants that matched
    /// nothing are appended after every merged group. Example: A and B with the same address in
    /// different casing, plus C, give [merge(A,B), C]. Consumption is tracked by Id.
    /// </summary>
    private List<Participant> MergeMatchingParticipants(IEnumerable<Participant> participants)
    {
        List<Participant> result = new List<Participant>();
        HashSet<string> mergedParticipantIds = new HashSet<string>();
        foreach (Participant participant in participants)
        {
            if (mergedParticipantIds.Contains(participant.Id))
            {
                continue;
            }

            List<Participant> matchingParticipants = new List<Participant>();
            foreach (Participant otherParticipant in participants)
            {
                if (participant != otherParticipant && !mergedParticipantIds.Contains(otherParticipant.Id) && this.IsParticipantsMatching(participant, otherParticipant))
                {
                    matchingParticipants.Add(otherParticipant);
                    mergedParticipantIds.Add(otherParticipant.Id);
                }
            }

            if (matchingParticipants.Any())
            {
                matchingParticipants.Insert(0, participant);
                mergedParticipantIds.Add(participant.Id);
                result.Add(this.MergeParticipants(matchingParticipants));
            }
        }

        result.AddRange(participants.Where(x => !mergedParticipantIds.Contains(x.Id)));
        return result;
    }

    /// <summary>
    /// Matches on an equal non-empty address, ignoring case, or when participant2's name, with "ⓐ"
    /// turned into "@", contains both participant1's address and name. The second test is one-way,
    /// so the result can depend on argument order.
    /// </summary>
    private bool IsParticipantsMatching(Participant participant1, Participant participant2)
    {
        if (!string.IsNullOrEmpty(participant1.Address) &&
            string.Equals(participant1.Address, participant2.Address, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string? participant2Name = participant2.Name?.Replace("ⓐ", "@");

        if (!string.IsNullOrEmpty(participant2Name) &&
            participant2Name.Contains(participant1.Address, StringComparison.OrdinalIgnoreCase) &&
            participant2Name.Contains(participant1.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts from a clone of the first participant, with an id generated from all member ids. The
    /// result takes the earliest valid start with its duration, becomes incoming if any member is
    /// incoming, and is disconnected if any member is disconnected. Every member is listed in
    /// MergedParticipants. All members must share BridgeId, otherwise InvalidOperationException is
    /// thrown.
    /// </summary>
    private Participant MergeParticipants(IEnumerable<Participant> participants)
    {
        var mergedParticipant = participants.First().Clone();
        mergedParticipant.Id = this.GeneratedIdCache.GetGeneratedParticipantId(participants.Select(x => x.Id));

        foreach (Participant participantToMerge in participants)
        {
            if (participantToMerge.Start != DateTime.MinValue && participantToMerge.Start < mergedParticipant.Start)
            {
                mergedParticipant.Start = participantToMerge.Start;
                mergedParticipant.DurationSeconds = participantToMerge.GetCalculatedDurationSeconds();
                mergedParticipant.CacheTime = DateTime.UtcNow;
            }

            if (mergedParticipant.Direction != participantToMerge.Direction && participantToMerge.Direction == "incoming")
            {
                //because merged sip-calls (from VCB and DMA) are (currently) merged into MCU sources,
                //they always have direction OUTGOING
                mergedParticipant.Direction = participantToMerge.Direction;
            }

            // If it's not connected in one place, it's not connected
            if (mergedParticipant.IsConnected != participantToMerge.IsConnected && participantToMerge.IsConnected == false)
            {
                mergedParticipant.IsConnected = participantToMerge.IsConnected;
            }

            mergedParticipant.MergedParticipants.Add(participantToMerge);

            if (mergedParticipant.BridgeId != participantToMerge.BridgeId)
            {
                throw new InvalidOperationException("Trying to merge participants with different bridgeids? " + mergedParticipant.Address + " " + participantToMerge.Address);
            }
        }

        return mergedParticipant;
    }
}
