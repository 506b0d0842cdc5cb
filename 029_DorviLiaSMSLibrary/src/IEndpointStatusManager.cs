/*
 * Per-endpoint-type status access, all asynchronous with optional cancellation: refreshing status
 * values, reading them as a key–value map, and listing booking macro names. Initialise returns a
 * success flag.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IEndpointStatusManager
	{
		List<EndpointType> GetSupportedEndpointTypes();
		Task<EndpointStatusCheckResults> UpdateStatusValues(EndpointHardware endpoint, CancellationToken cancellationToken = default);
		Task<Dictionary<string, string>> GetEndpointStatusValues(EndpointHardware endpoint, CancellationToken cancellationToken = default);
		Task<List<string>> GetBookingMacroNames(EndpointHardware endpoint, CancellationToken cancellationToken = default);
		Task<bool> Initialise(CancellationToken cancellationToken = default);
	}
}
