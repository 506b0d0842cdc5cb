/*
 * Returns the settings push manager suited to a given video system.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IEndpointConfigPusherManagerFactory
	{
		IEndpointSettingsPushManager GetEndpointConfigPushManager(EndpointHardware videoSystem);
	}
}
