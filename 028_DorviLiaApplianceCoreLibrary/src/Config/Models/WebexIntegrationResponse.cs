/*
 * Record of three strings: an integration's id, client id and client secret.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models
{
	public class WebexIntegrationResponse
	{
		public string id { get; set; }
		public string clientId { get; set; }
		public string clientSecret { get; set; }
	}
}
