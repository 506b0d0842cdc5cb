/*
 * Settings for a Graph subscription: change type, resource, client state and lifetime in minutes.
 */
namespace DorviLia.lorravo.ConfigManagement
{
	public class GraphSubscriptionConfig
	{
		public string ChangeType { get; set; }
		public string Resource { get; set; }
		public int SubscriptionExpirationMinutes { get; set; }
		public string ClientState { get; set; }
	}
}
