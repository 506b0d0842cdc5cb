/*
 * Two Google HTTP client factories: one wraps the default handler with request logging, the other
 * builds a proxied handler wrapped in the same logging. GoogleApiWrapper picks between them
 * depending on whether it was given a proxy with an address.
 */
using Google.Apis.Http;
using DorviLia.Core.Library;
using System.Net.Http;
using System.Net;

namespace DorviLia.Core.Integrations.GoogleCalendar;

internal class LoggingHttpClientFactory : HttpClientFactory
{
    protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
    {
        return LoggingHttpRequestHandler.WithDefaultHandler();
    }
}

public class ProxyHttpClientFactory :HttpClientFactory
{
    private readonly WebProxy _proxy;

    public ProxyHttpClientFactory(WebProxy proxy)
    {
        _proxy = proxy;
    }

    protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
    {
        // Certificate revocation checking follows the CERTIFICATE_REVOCATION_CHECK environment
        // variable, which is read each time a handler is created.
        return new LoggingHttpRequestHandler(new HttpClientHandler()
        {
            UseProxy = true,
            Proxy = _proxy,
            CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK")
        });
    }
}
