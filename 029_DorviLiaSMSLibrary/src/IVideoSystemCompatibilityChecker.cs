/*
 * Checks whether a meeting URL can go through a gateway, and whether a video system can join a
 * meeting, given meeting type and connectivity.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.SMS.Library
{
	public interface IVideoSystemCompatibilityChecker
	{
		bool CanUseGateway(string url, BasicmeetingtypeEnum meetingType, ConnectivityType connectivityPreference);
		bool IsCompatible(string uri, string url, BasicmeetingtypeEnum meetingType, string videoSystemId, ConnectivityType connectivityType);
	}
}
