/*
 * Joins each gateway call with an earlier conference that shares a participant address or
 * destination address, so the legs of one call show up as a single conference. The input is walked
 * in order into a result list: non-gateway conferences are cloned in, and each gateway call is
 * either merged with the first matching entry or cloned in alone.
 */
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.MeetingProcessing;

public class GatewayCallMerger : IMeetingProcessor
{
    public GatewayCallMerger(MeetingMerger meetingMerger)
    {
        this.MeetingMerger = meetingMerger;
    }
        
    private MeetingMerger MeetingMerger { get; }

    public Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken)
    {
        List<Conference> result = new List<Conference>();
        foreach (Conference conference in conferences)
        {
            if (conference.IsGatewayCall == false)
            {
                //not a the "external" part of a gatewaycalls
                result.Add(conference.Clone());
                continue;
            }

            // Only entries already in result are searched, so a gateway call can merge only with a
            // conference that comes before it in the input.
            Conference? matching = result.FirstOrDefault(x => this.Matches(x, conference));
            if (matching == null)
            {
                result.Add(conference.Clone());
                continue;
            }

            Conference mergedConference = this.MeetingMerger.MergeConferences(matching, conference);
            // The merged conference replaces the match and moves to the end of the list, where
            // later gateway calls can still match it.
            result.Remove(matching);
            result.Add(mergedConference);
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// True if any pair of participants, one from each conference, has an equal non-empty Address
    /// or an equal non-empty DestinationAddress, ignoring case.
    /// </summary>
    private bool Matches(Conference conf1, Conference conf2)
    {
        foreach (var conf1Participant in conf1.Participants)
        {
            if (conf2.Participants.Any(x => (!string.IsNullOrEmpty(x.Address) && string.Equals(x.Address, conf1Participant.Address, StringComparison.OrdinalIgnoreCase)) ||
                                            (!string.IsNullOrEmpty(x.DestinationAddress) && string.Equals(x.DestinationAddress, conf1Participant.DestinationAddress, StringComparison.OrdinalIgnoreCase))))
            {
                return true;
            }
        }

        return false;
    }
}
