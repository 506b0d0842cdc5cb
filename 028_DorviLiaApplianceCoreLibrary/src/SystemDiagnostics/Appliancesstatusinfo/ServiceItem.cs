/*
 * Holds one service's name, status and endpoint details. Load distribution only picks services
 * that are alive, match the type name and have a port.
 */
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.SystemDiagnostics.Appliancesstatusinfo {
	[DebuggerDisplay("{EndpointIsAlive} - {EndpointTypeName} - {EndpointId} - {Portnumber}")]
	public class ServiceItem {
		public string Servicename { get; set; }
		public string Servicestatus { get; set; }
		public string EndpointTypeName { get; set; }
		public string EndpointId { get; set; }
		public bool EndpointIsAlive { get; set; }
		public int? Portnumber { get; set; }
	}
}
