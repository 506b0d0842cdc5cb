/*
 * OBTP handling per endpoint type: pushing and verifying an endpoint's meeting list, formatting
 * dates for it, and checking that the codec can be read, with the reason returned through
 * errorMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IOBTPEndpointManager
	{
		List<EndpointType> GetSupportedEndpointTypes();
		bool updateOBTP(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject, CancellationToken cancellationToken = default);
		bool verifyOBTP(EndpointHardware endpoint, List<ScheduledMeeting> meetingsInJOINForThisEndpoint, string alias, bool addOrganizerToSubject, bool deleteSubject, CancellationToken cancellationToken = default);
		string OBTPdateFormatFormatter(DateTime time, bool addZ = true);
		bool canReadDataFromCodec(EndpointHardware endpoint, string alias, out string errorMessage);
	}
}
