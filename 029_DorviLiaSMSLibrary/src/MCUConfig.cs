/*
 * Connection details for one MCU: GetDefaultMCU builds one from the flat settings, and the others
 * are held in the MCUs list.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public class MCUConfig
	{
		public string Id { get; set; }
		public string Hostname { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public MCUType MCUType { get; set; }
		public string ConferenceEndWarningPexipNode { get; set; }
		public string DefaultPexipLocation { get; set; }
	}
}
