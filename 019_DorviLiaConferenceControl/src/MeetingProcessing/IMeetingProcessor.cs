/*
 * Asynchronously turns a list of conferences into a resulting list, with cancellation support.
 */
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.MeetingProcessing;

public interface IMeetingProcessor
{
    Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken);
}
