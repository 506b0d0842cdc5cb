/*
 * Supplies MSAL with the HTTP clients it uses for token requests. Each client routes through the
 * configured proxy when that proxy has an address, and its handler is wrapped in request logging.
 */
using Microsoft.Identity.Client;
using DorviLia.Core.Library;
using System.Net;
using System.Net.Http;

namespace DorviLia.Core.Integrations;

public class GraphAuthenticationHttpClientFactory : IMsalHttpClientFactory
{
    private WebProxy Proxy { get; }

    public GraphAuthenticationHttpClientFactory(WebProxy proxy)
    {
        Proxy = proxy;
    }

    public HttpClient GetHttpClient()
    {
        var handler = new HttpClientHandler();

        if (Proxy?.Address is not null)
        {
            handler.UseProxy = true;
            handler.Proxy = Proxy;
        }

        // Reads the revocation-check setting from the environment, with false given as the
        // fallback.
        handler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);

        return new HttpClient(new LoggingHttpRequestHandler(handler));
    }
}
