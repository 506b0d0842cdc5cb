/*
 * Poly-specific options: two Newtonsoft-mapped switches, hasTouchPanel and useSSH, defaulting to
 * false.
 */
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class PolyOptions
	{
		[JsonProperty("hasTouchPanel")]
		public bool HasTouchPanel { get; set; }
		[JsonProperty("useSSH")]
		public bool UseSSH { get; set; }
	}
}
