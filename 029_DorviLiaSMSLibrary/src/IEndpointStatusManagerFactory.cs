/*
 * Gives the status manager for an endpoint or endpoint type, and initialises managers for a list
 * of endpoint types in one awaitable call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IEndpointStatusManagerFactory
	{
		IEndpointStatusManager GetEndpointStatusManager(EndpointHardware endpoint);
		IEndpointStatusManager GetEndpointStatusManager(EndpointType endpointType);
		Task InitialiseManagers(List<EndpointType> endpointTypes, CancellationToken cancellationToken = default);
	}
}
