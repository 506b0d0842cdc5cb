/*
 * Picks the first available connectivity type for an endpoint and meeting, with synchronous and
 * asynchronous forms of the same query.
 */
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IConnectivityPreferenceChecker
	{
		ConnectivityType GetFirstAvailablePreference(EndpointHardware endpoint, ScheduledMeeting meeting);
		Task<ConnectivityType> GetFirstAvailablePreferenceAsync(EndpointHardware endpoint, ScheduledMeeting meeting);
	}
}
