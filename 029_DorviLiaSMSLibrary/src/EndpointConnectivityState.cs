/*
 * Reachability of an endpoint; the aliases share values 0 to 2, so Connected equals REACHABLE.
 */
namespace DorviLia.SMS.Library
{
	public enum EndpointConnectivityState
	{
		UNKNOWN = 0,
		UNREACHABLE = 1,
		REACHABLE = 2,

		// The names 018 uses.
		Unknown = UNKNOWN,
		NotReachable = UNREACHABLE,
		Reachable = REACHABLE,
		Connected = REACHABLE
	}
}
