/*
 * Builds MicrosoftGraphApiClient instances from a client id, tenant id and client secret,
 * optionally routed through a web proxy.
 */
using System.Net;
using DorviLia.Core.Integrations;

namespace DorviLia.ConferenceControl.Graph;

public interface IGraphApiClientFactory
{
    MicrosoftGraphApiClient CreateClient(string clientId, string tenantId, string clientSecret, WebProxy? proxy = null);
}
