/*
 * Drops every conference whose IsScheduledMeeting is false and returns a new list of the scheduled
 * ones.
 */
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.MeetingProcessing;

public class HideAdHocConferences : IMeetingProcessor
{
    public Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken)
    {
        return Task.FromResult(conferences.Where(x => x.IsScheduledMeeting).ToList());
    }
}
