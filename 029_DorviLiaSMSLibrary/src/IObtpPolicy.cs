/*
 * Decides whether OBTP is sent for a meeting, optionally narrowed to one endpoint or a list of
 * endpoints.
 */
using System.Collections.Generic;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IObtpPolicy
	{
		bool SendingOBTP(ScheduledMeeting meeting, List<EndpointHardware> endpoints);
		bool ShouldSendOBTP(ScheduledMeeting meeting);
		bool ShouldSendOBTP(ScheduledMeeting meeting, EndpointHardware endpoint);
	}
}
