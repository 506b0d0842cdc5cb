/*
 * Shared setup for the Graph clients: it checks the app credentials, settles the API URL and
 * builds the MSAL confidential client that derived classes hand to their authentication providers.
 * Empty URLs fall back to GraphUrlConfigs.GRAPH. Only ApiUrl is kept; the authority goes straight
 * into MSAL.
 */
using Microsoft.Identity.Client;
using DorviLia.Core.Integrations.MicrosoftGraph;
using System;
using System.Net;

namespace DorviLia.Core.Integrations;

public abstract class MicrosoftGraphApiClientBase
{
    public string ApiUrl { get; private set; }
    protected IConfidentialClientApplication _confidentialClientApplication;

    protected MicrosoftGraphApiClientBase(string? clientId, string? tenantId, string? clientSecret, WebProxy? proxy = null, string apiUrl = null, string authUrl = null)
    {
        // Null and empty values are both rejected before anything is built.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(clientSecret))
        {
            throw new Exception("Missing Microsoft Graph api settings");
        }

        if (string.IsNullOrEmpty(apiUrl))
        {
            ApiUrl = GraphUrlConfigs.GRAPH.ApiUrl;
        }
        else
        {
            ApiUrl = apiUrl;
        }

        if (string.IsNullOrEmpty(authUrl))
        {
            authUrl = GraphUrlConfigs.GRAPH.AuthUrl;
        }

        // The third WithAuthority argument turns on authority validation; token traffic goes
        // through the proxy-aware factory.
        _confidentialClientApplication = ConfidentialClientApplicationBuilder.Create(clientId)
            .WithClientSecret(clientSecret)
            .WithAuthority(authUrl, tenantId, true)
            .WithHttpClientFactory(new GraphAuthenticationHttpClientFactory(proxy))
            .Build();
    }
}
