/*
 * Per-receiver settings: a priority number and whether the receiver runs.
 */
using Microsoft.Graph;
using DorviLia.lorravo.Receivers;

namespace DorviLia.lorravo.ConfigManagement
{
	public class ReceiverConfig
	{
		public int Priority { get; set; }
		public bool RunReceiver { get; set; }
	}
}
