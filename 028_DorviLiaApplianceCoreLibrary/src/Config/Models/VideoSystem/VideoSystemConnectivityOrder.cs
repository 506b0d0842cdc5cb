/*
 * Three ranked connectivity choices under the JSON names first, second and third. Each stays at
 * the enum's default when absent.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class VideoSystemConnectivityOrder
	{
		[JsonProperty("first")]
		public ConnectivityType First { get; set; }
		[JsonProperty("second")]
		public ConnectivityType Second { get; set; }
		[JsonProperty("third")]
		public ConnectivityType Third { get; set; }
	}
}
