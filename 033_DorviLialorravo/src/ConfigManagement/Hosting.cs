/*
 * Holds the receiver management settings as one settable section.
 */
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.lorravo.ConfigManagement
{
	public class Hosting
	{
		public ReceiverManagement ReceiverManagement { get; set; }
	}

}
