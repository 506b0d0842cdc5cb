/*
 * Reads and updates endpoint state: connectivity, last connection time, status rows by key, and
 * whether the endpoint was unreachable within a time window; MarkEndpointOffline records it as
 * offline.
 */
using System;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IEndpointStateHelper
	{
		EndpointConnectivityState GetEndpointConnectivityState(EndpointHardware endpoint);
		DateTime? GetLastConnectionDateTime(EndpointHardware endpoint);
		List<EndpointStatusRow> GetStatusValues(EndpointHardware endpoint, string endpointStatusKey);
		void MarkEndpointOffline(EndpointHardware endpoint);
		bool WasUnreachableRecently(EndpointHardware endpoint, TimeSpan minutesInThePast);
	}
}
