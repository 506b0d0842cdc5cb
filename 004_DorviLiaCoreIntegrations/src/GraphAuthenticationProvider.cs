/*
 * Attaches app-only bearer tokens to Graph requests made through Kiota. The constructor turns the
 * API base URL, or the default Graph URL when none is given, into a single '/.default' scope. Each
 * request then calls AcquireAccessToken, which asks the MSAL confidential client for a
 * client-credentials token and stores it before the Authorization header is set. Token parses the
 * most recently stored token as a JWT.
 */
using Microsoft.Identity.Client;
using DorviLia.Core.Integrations.MicrosoftGraph;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Net.Http.Headers;


namespace DorviLia.Core.Integrations;

public class GraphAuthenticationProvider : IAuthenticationProvider
{
    private readonly string[] scopes;
    private IConfidentialClientApplication ConfidentialClientApplication { get; }
    private string AccessToken { get; set; }
    public JwtSecurityToken Token
    {
        get
        {
            // Null until the first token has been acquired.
            if (string.IsNullOrEmpty(AccessToken))
            {
                return null;
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            return tokenHandler.ReadJwtToken(AccessToken);
        }
    }

    public GraphAuthenticationProvider(IConfidentialClientApplication confidentialClientApplication, string apiUrl)
    {
        ConfidentialClientApplication = confidentialClientApplication;
        
        if (string.IsNullOrEmpty(apiUrl))
        {
            apiUrl = GraphUrlConfigs.GRAPH.ApiUrl;
        }

        scopes = new[] { apiUrl + "/.default" };
    }

    public async Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
    {
        // Runs on every request, so the header always carries the most recently acquired token.
        await AcquireAccessToken();

        request.Headers.Add(HeaderNames.Authorization, $"Bearer {AccessToken}");
    }

    public async Task AcquireAccessToken()
    {
        var result = await ConfidentialClientApplication
            .AcquireTokenForClient(scopes)
            .ExecuteAsync()
            .ConfigureAwait(false);

        AccessToken = result.AccessToken;
    }
}
