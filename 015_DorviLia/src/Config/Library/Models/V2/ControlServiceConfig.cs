/*
 * Holds one Enabled flag for the control service configuration.
 */
namespace DorviLia.Config.Library.Models.V2
{
	public class ControlServiceConfig
	{
		public bool Enabled { get; set; }
	}
}
