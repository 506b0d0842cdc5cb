/*
 * Builds the Graph v1.0 client on the base class's MSAL app and sends requests to ApiUrl plus
 * '/v1.0' through the proxied Graph pipeline. The authentication provider stays exposed, and its
 * Token property gives the last acquired token.
 */
using System.Net;
using Microsoft.Graph;

namespace DorviLia.Core.Integrations;

public class MicrosoftGraphApiClient : MicrosoftGraphApiClientBase
{
    public GraphServiceClient Client { get; set; }

    public GraphAuthenticationProvider AuthenticationProvider { get; private set; }

    public MicrosoftGraphApiClient(string? clientId, string? tenantId, string? clientSecret, WebProxy? proxy = null, string? apiUrl = null, string? authUrl = null) : base(clientId, tenantId, clientSecret, proxy, apiUrl, authUrl)
    {
        AuthenticationProvider = new GraphAuthenticationProvider(_confidentialClientApplication, ApiUrl);
        Client = new GraphServiceClient(GraphClientFactory.Create(proxy: proxy), AuthenticationProvider, ApiUrl + "/v1.0");
    }

    /// <summary>
    /// Unpacks an options object into the main constructor, so both paths validate and default the
    /// same way.
    /// </summary>
    public MicrosoftGraphApiClient(MicrosoftGraphApiClientOptions options) : this(options.ClientId, options.TenantId, options.ClientSecret, options.Proxy, options.ApiUrl, options.AuthUrl)
    {
        
    }
}
