/*
 * Hands out HttpClient instances that all share one HttpClientHandler. The handler is set up once
 * in the constructor with an optional proxy and, when the CERTIFICATE_REVOCATION_CHECK environment
 * setting is true, certificate revocation checking.
 */
using System;
using System.Net;
using System.Net.Http;
using DorviLia.Core.Library;
namespace DorviLia.Appliance.Core.Library.Http
{
    public class CustomHttpClientFactory : IHttpClientFactory, IDisposable
    {
        private readonly HttpClientHandler _customHttpHandler;

        public CustomHttpClientFactory(WebProxy proxy = null)
        {
            _customHttpHandler = new HttpClientHandler();

            if (proxy != null)
            {
                _customHttpHandler.Proxy = proxy;
                _customHttpHandler.UseProxy = true;
            }

            if (DorviLia.Core.Library.EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false))
            {
                _customHttpHandler.CheckCertificateRevocationList = true;
            }
        }

        public HttpClient CreateClient(string name)
        {
            // The name is ignored; passing false keeps the shared handler alive when a client is
            // disposed, so only the factory's Dispose releases it.
            return new HttpClient(_customHttpHandler, false);
        }
        public void Dispose()
        {
            _customHttpHandler.Dispose();
        }
    }
}
