/*
 * Settings for one MCU: id, address, credentials and an integer connection type.
 */
namespace DorviLia.lorravo.ConfigManagement
{
	public class ConfigMCU
	{
		public string id { get; set; }
		public string address { get; set; }
		public string username { get; set; }
		public string password { get; set; }
		public int connectionType { get; set; }

	}
}
