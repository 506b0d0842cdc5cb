/*
 * Nullable capability flags, so an unset value stays distinct from false. PeopleCount carries
 * matching names for both Newtonsoft and System.Text.Json.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class VideoSystemCapabilityViewModel
	{
		[JsonProperty("dhcp")]
		public bool? DHCP { get; set; }

		[JsonPropertyName("peoplecount")]
		[JsonProperty("peoplecount")]
		public bool? PeopleCount { get; set; }
	}
}
