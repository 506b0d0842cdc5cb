/*
 * Listener settings for Teams: client and tenant ids, client secret, listening address, API and
 * auth URLs, and an optional Graph subscription section.
 */
namespace DorviLia.lorravo.ConfigManagement
{
	public class TeamsConfig : IListenerConfig
	{
		/// <summary>
		/// ID, Name and GraphSubscriptionConfig are not set here and stay null until assigned.
		/// </summary>
		public TeamsConfig(string clientId, string tenantId, string clientSecret, string listeningAddress, string apiUrl, string authUrl)
		{
			ClientId = clientId;
			ClientSecret = clientSecret;
			TenantId = tenantId;
			ListeningAddress = listeningAddress;
			ApiUrl = apiUrl;
			AuthUrl = authUrl;
		}

		public TeamsConfig() { }

		public string ID { get; set; }
		public string Name { get; set; }
		public string ClientId { get; set; }
		public string TenantId { get; set; }
		public string ClientSecret { get; set; }
		public string ListeningAddress { get; set; }
		public string ApiUrl { get; set; }
		public string AuthUrl { get; set; }

		public GraphSubscriptionConfig? GraphSubscriptionConfig { get; set; }
	}
}
