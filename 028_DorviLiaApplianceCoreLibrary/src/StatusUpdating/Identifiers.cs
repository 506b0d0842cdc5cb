/*
 * Holds four identifier key names as a single shared, publicly writable list.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.StatusUpdating {
	public static class Identifiers {

		public static List<string> AllIdentifiers = new List<string>() {
			"endpoint",
			"meetingid",
			"alias",
			"connectionid"
		};
	}
}
