/*
 * Finds an MCU manager by type, id or config, and connects to an MCU.
 */
namespace DorviLia.SMS.Library
{
	public interface IMCUIntegrationManager
	{
		IMCUManager GetMCUManager(MCUType mcuType);
		IMCUManager GetMCUManager(string mcuId);
		IMCUManager GetMCUManager(MCUConfig mcu);
		bool ConnectToMCU(MCUConfig mcu);
	}
}
