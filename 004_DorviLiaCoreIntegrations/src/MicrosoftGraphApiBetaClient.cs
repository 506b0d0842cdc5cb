/*
 * Builds a Graph beta client. The base class creates the MSAL app, and requests go to ApiUrl plus
 * '/beta' through a Graph HTTP pipeline that uses the same proxy, authenticated by a provider
 * sharing that app.
 */
using System.Net;
using Microsoft.Graph.Beta;

namespace DorviLia.Core.Integrations;

public class MicrosoftGraphApiBetaClient : MicrosoftGraphApiClientBase
{
    public GraphServiceClient Client { get; set; }

    public MicrosoftGraphApiBetaClient(string? clientId, string? tenantId, string? clientSecret, WebProxy? proxy = null, string? apiUrl = null, string? authUrl = null) : base(clientId, tenantId, clientSecret, proxy, apiUrl, authUrl)
    {
        Client = new GraphServiceClient(Microsoft.Graph.GraphClientFactory.Create(proxy: proxy), new GraphAuthenticationProvider(_confidentialClientApplication, ApiUrl), ApiUrl + "/beta");
    }
}
