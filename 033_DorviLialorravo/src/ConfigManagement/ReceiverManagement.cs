/*
 * Settings for starting receivers and cleaning the database. They cover sequential start with its
 * interval in seconds, and per-receiver entries keyed by string. They also set how many minutes
 * ready data is kept, and two cleaning flags.
 */
using System.Collections.Generic;

namespace DorviLia.lorravo.ConfigManagement
{
	public class ReceiverManagement
	{
		public bool StartReceiversSequentially { get; set; }
		public int ReceiversStartIntervalSeconds { get; set; }

		/// <summary>
		/// Starts as an empty dictionary, so lookups work before any entries are loaded.
		/// </summary>
		public Dictionary<string,ReceiverConfig> ReceiversList { get; set; } = new Dictionary<string, ReceiverConfig>();

		public int HowLongToKeepReadyDataInMinutes { get; set; }

		public bool DeleteRawDataWhenDBcleaning { get; set; }

		public bool RunDBcleaning { get; set; }
	}
}
