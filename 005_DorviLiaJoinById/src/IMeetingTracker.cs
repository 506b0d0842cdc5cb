/*
 * Records a calendar event with its matching result and reports whether that pair was seen before.
 */
using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;

namespace DorviLia.JoinById;

public interface IMeetingTracker
{
    void Add(Event ev, MatchingResult matchingResult);

    bool MeetingIsAlreadySeen(Event ev, MatchingResult matchingResult);
}
