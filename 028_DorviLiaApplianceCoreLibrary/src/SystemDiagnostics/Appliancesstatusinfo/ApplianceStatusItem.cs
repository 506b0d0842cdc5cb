/*
 * Describes one appliance: its network identity, its last known CPU and memory reading, its roles
 * and the services it runs. AsDebugFriendly turns these into a one-line summary, and the
 * DebuggerDisplay attribute shows that summary in the debugger.
 */
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.SystemDiagnostics.Appliancesstatusinfo {
	[DebuggerDisplay("{AsDebugFriendly()}")]
	public class ApplianceStatusItem {

		public string MacAddress { get; set; }
		public string IpAddress { get; set; }
		public string Name { get; set; }

		public PerformanceStatClass  Performancestatus_lastKnown { get; set; }

		public List<ApplianceroleEnum> Roles { get; set; }

		public List<ServiceItem> Services { get; set; }

		public string AsDebugFriendly() {
			// Builds the IP, then the MAC in parentheses, then CPU and RAM padded to width three,
			// then the comma-joined roles. Each part is skipped when its source is null or empty,
			// and a null IP leaves an empty start.
			var resp = $"{IpAddress ?? ""}";

			if (this.MacAddress != null) {
				resp = $"{resp} ({this.MacAddress})";
			}

			if (Performancestatus_lastKnown != null) {
				resp += $" | CPU {Performancestatus_lastKnown.Cpu_usagePercent,3}%, RAM {Performancestatus_lastKnown.Memory_usagePercent,3}%";
			}

			if (this.Roles?.Count > 0) {
				resp = $"{resp} | ROLES: {String.Join(", ", this.Roles)}";
			}

			return resp;
		}

	}
}
