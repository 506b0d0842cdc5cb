/*
 * Builds a new Microsoft Graph API client on every call from the given credentials and an optional
 * proxy; nothing is cached.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Integrations;

namespace DorviLia.ConferenceControl.Graph
{
    public class GraphApiClientFactory : IGraphApiClientFactory
    {
        public GraphApiClientFactory()
        {
        }

        public MicrosoftGraphApiClient CreateClient(string clientId, string tenantId, string clientSecret, System.Net.WebProxy proxy = null)
        {
            return new MicrosoftGraphApiClient(clientId, tenantId, clientSecret, proxy);
        }
    }
}
