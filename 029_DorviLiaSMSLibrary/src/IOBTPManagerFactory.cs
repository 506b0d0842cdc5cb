/*
 * Returns the OBTP manager suited to a given endpoint.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IOBTPManagerFactory
	{
		IOBTPEndpointManager GetObtpEndpointManager(EndpointHardware endpoint);
	}
}
