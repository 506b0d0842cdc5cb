/*
 * Polls one endpoint, given as a CoreEndpointResponse, and returns its feedback data
 * synchronously.
 */
using DorviLia.lorravo.Models;

namespace DorviLia.lorravo.Helpers;

public interface ICiscoEndpointClient
{
    EndpointsFeedbackData PollForData(CoreEndpointResponse endpoint);
}
