/*
 * Obtains a Teams-user access token for Azure Communication Services and caches it for callers.
 * Start stores the lobby bot settings and builds an MSAL public client for the tenant authority.
 * After that, GetAadToken signs the bot account in with username and password,
 * GetCommunicationIdentityClient opens the identity client from the connection string, and
 * GetTeamsToken exchanges the AAD token for a Communication Services token. RefreshToken and
 * ConnectionTest both run this three-step chain, and GetToken calls RefreshToken when the cached
 * token is missing or within five minutes of expiry. Before Start has run, RefreshToken finds the
 * settings empty and clears the token.
 */
using Azure;
using Azure.Communication.Identity;
using Azure.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;

namespace DorviLia.Core.Integrations
{
    public class AzurecommunicationservicesAuthenticator
    {
        /// <summary>
        /// Null until Start builds it; GetAadToken depends on it.
        /// </summary>
        private IPublicClientApplication _app;
        /// <summary>
        /// default! leaves Token null and ExpiresOn at DateTimeOffset.MinValue, which GetToken
        /// reads as "nothing cached yet".
        /// </summary>
        private AccessToken _token = default!;
        private readonly ILogger<AzurecommunicationservicesAuthenticator> _logger;

        private string _graphTenantId;
        private string _graphClientId;
        private string _lobbyBotUsername;
        private string _lobbyBotPassword;
        private string _lobbyBotConnectionString;
        /// <summary>
        /// Delegated scopes requested for the bot account; ConnectionTest later checks the issued
        /// token for the matching voip and chat entries.
        /// </summary>
        private readonly string[] _scopes = new[]
        {
            "https://auth.msft.communication.azure.com/Teams.ManageCalls",
            "https://auth.msft.communication.azure.com/Teams.ManageChats"
        };
        /// <summary>
        /// Set only by the IHttpClientFactory constructor; when it is null, Start lets MSAL use its
        /// own HTTP handling.
        /// </summary>
        private MsalHttpClientFactory? _msalHttpClientFactory;

        public AzurecommunicationservicesAuthenticator(ILogger<AzurecommunicationservicesAuthenticator> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Wraps the factory so MSAL sends its requests through HttpClient instances from the
        /// application's IHttpClientFactory.
        /// </summary>
        public AzurecommunicationservicesAuthenticator(IHttpClientFactory httpClientFactory, ILogger<AzurecommunicationservicesAuthenticator> logger)
        {
            _msalHttpClientFactory = new MsalHttpClientFactory(httpClientFactory);
            _logger = logger;
        }
        /// <summary>
        /// Must be called before any token method. Every argument has to be non-blank, or
        /// ArgumentNullException is thrown; the fields are already assigned by the time the check
        /// runs.
        /// </summary>
        public void Start(string graphTenantId, string graphClientId, string lobbyBotUsername, string lobbyBotPassword, string lobbyBotConnectionString)
        {
            _graphTenantId = graphTenantId;
            _graphClientId = graphClientId;
            _lobbyBotUsername = lobbyBotUsername;
            _lobbyBotPassword = lobbyBotPassword;
            _lobbyBotConnectionString = lobbyBotConnectionString;

            if (string.IsNullOrWhiteSpace(_graphTenantId) || string.IsNullOrWhiteSpace(_graphClientId) ||
                string.IsNullOrWhiteSpace(_lobbyBotUsername) || string.IsNullOrWhiteSpace(_lobbyBotPassword) ||
                string.IsNullOrWhiteSpace(_lobbyBotConnectionString))
            {
                throw new ArgumentNullException();
            }

            // The authority is the tenant-specific login endpoint, and passing true to
            // WithAuthority turns on authority validation.
            var uri = new Uri($"https://login.microsoftonline.com/{_graphTenantId}");

            if (_msalHttpClientFactory != null)
            {
                _app = PublicClientApplicationBuilder
                .Create(_graphClientId)
                .WithAuthority(uri, true)
                .WithHttpClientFactory(_msalHttpClientFactory)
                .Build();
            }
            else
            {
                _app = PublicClientApplicationBuilder
                .Create(_graphClientId)
                .WithAuthority(uri, true)
                .Build();
            }

            _logger.JalviviaDebug($"Created remote connection towards following Uri: {uri}, using Graph Tenant ID: {_graphTenantId} ; Graph Client ID: {_graphClientId}");
        }

        /// <summary>
        /// Runs the whole token chain without touching the cache and returns (false, message) for
        /// the first failing step. (true, empty string) means a token was issued and its acsScope
        /// claim lists both voip and chat.
        /// </summary>
        public (bool, string) ConnectionTest() 
        {
            AuthenticationResult aadToken = GetAadToken();
            if (aadToken == null)
            {
                return (false, $"Could not get AAD Token, please check details");
            }

            CommunicationIdentityClient identityClient = GetCommunicationIdentityClient();
            if (identityClient == null)
            {
                return (false, $"Could not get Communication Identity Client, please check lobby connection string");
            }

            Response<AccessToken> tokenResponse = GetTeamsToken(aadToken, identityClient);
            if (tokenResponse == null || tokenResponse.Value.Token == null)
            {
                return (false, $"Could not get Access Token, please check details");
            }

            AccessToken t = tokenResponse.Value;
            var handler = new JwtSecurityTokenHandler();
            // The token is only decoded here, not validated, so that its claims can be read.
            var token = handler.ReadToken(t.Token) as JwtSecurityToken;


            var acsScopeClaim = token.Claims.FirstOrDefault(c => c.Type == "acsScope");
            if (acsScopeClaim == null)
            {
                return (false, $"No scopes on Access Token");
            }

            // acsScope is a comma-separated list. For example, "chat,voip" splits into chat and
            // voip and passes, while "voip" alone fails the chat check.
            var scopes = acsScopeClaim.Value.Split(',');
            if (!scopes.Contains("voip") || !scopes.Contains("chat"))
            {
                return (false, $"Incorrect scopes set on Access Token");
            }

            return (true, string.Empty);
        }
        /// <summary>
        /// Blocks on MSAL's async call. Any exception, including one from an unbuilt _app, is
        /// logged and turned into null so callers can branch on it.
        /// </summary>
        private AuthenticationResult GetAadToken()
        {
            try
            {
                var result = _app.AcquireTokenByUsernamePassword(_scopes, _lobbyBotUsername, _lobbyBotPassword).ExecuteAsync().GetAwaiter();
                return result.GetResult();
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not get AAD token: {e}");
                return null;
            }
        }
            

        /// <summary>
        /// The constructor parses the connection string, so a malformed value comes back from this
        /// method as null.
        /// </summary>
        private CommunicationIdentityClient GetCommunicationIdentityClient()
        {
            try
            {
                return new CommunicationIdentityClient(_lobbyBotConnectionString);
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not get CommunicationIdentityClient: {e}");
                return default;
            }
        }
        /// <summary>
        /// Exchanges the AAD token, passing the client id as appId and the signed-in account's
        /// object id as userObjectId. A failed service call is logged and yields null.
        /// </summary>
        private Response<AccessToken> GetTeamsToken(AuthenticationResult aadToken, CommunicationIdentityClient identityClient)
        {
            GetTokenForTeamsUserOptions options = new GetTokenForTeamsUserOptions(
                                                                    teamsUserAadToken: aadToken.AccessToken,
                                                                    appId: _graphClientId,
                                                                    userObjectId: aadToken.Account.HomeAccountId.ObjectId);
            try
            {
                return identityClient.GetTokenForTeamsUser(options);
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not get Teams token: {e}");
                return default;
            }
        }


        /// <summary>
        /// Checks that a valid token for the Teams user can be obtained
        /// </summary>
        public void Test()
        {
            // GetToken refreshes when needed, so an expiry already in the past means the refresh
            // left an old or empty token in place.
            if (GetToken().ExpiresOn < DateTimeOffset.UtcNow)
            {
                throw new Exception("Couldn't refresh token");
            }
        }

        /// <summary>
        /// Replaces _token only when every step succeeds. Missing settings reset it to default,
        /// while a failed AAD, client or exchange step keeps the previous token.
        /// </summary>
        public void RefreshToken()
        {
            if (string.IsNullOrWhiteSpace(_graphTenantId) || string.IsNullOrWhiteSpace(_graphClientId) ||
                string.IsNullOrWhiteSpace(_lobbyBotUsername) || string.IsNullOrWhiteSpace(_lobbyBotPassword) ||
                string.IsNullOrWhiteSpace(_lobbyBotConnectionString))
            {
                _logger.JalviviaError($"Can't get token, missing lobby app configuration");
                _token = default;
                return;
            }
            AuthenticationResult aadToken = GetAadToken();
            if (aadToken == null)
            {
                return;
            }
            CommunicationIdentityClient identityClient = GetCommunicationIdentityClient();
            if (identityClient == null)
            {
                return;
            }

            Response<AccessToken> tokenResponse = GetTeamsToken(aadToken, identityClient);                      
            if (tokenResponse == null)
            {
                _logger.JalviviaWarning($"Was unable to refresh Azure token. NULL. THIS SHOULD BE DETECTED IN GetTeamsToken() method?");
                return;
            }
            _token = tokenResponse.Value;
            _logger.JalviviaDebug($"Obtained new token, by connecting remote application using url: https://login.microsoftonline.com/{_graphTenantId} using client ID: {_graphClientId}");
        }

        public AccessToken GetToken()
        {
            // renewAt stays MinValue while nothing is stored, so the check below renews.
            DateTimeOffset renewAt = DateTimeOffset.MinValue;
            if (_token.ExpiresOn != DateTimeOffset.MinValue)
            {
                // Renews five minutes early. For example, a token expiring at 12:00 gets a renewAt
                // of 11:55, so a call at 11:56 triggers RefreshToken.
                renewAt = _token.ExpiresOn.AddMinutes(-5);
            }
            _logger.JalviviaDebug($"Token expires at: {_token.ExpiresOn}. Token renewal time: {renewAt}");
            // Refreshes when nothing is cached or the renewal time has passed. If that refresh
            // fails, the returned token may still be stale or empty.
            if (_token.Token == null || DateTimeOffset.UtcNow > renewAt)
            {
                _logger.JalviviaDebug($"Renewing token");
                RefreshToken();
            }

            return _token;
        }
    }

    /// <summary>
    /// Adapter that lets MSAL take its HttpClient instances from IHttpClientFactory.
    /// </summary>
    internal class MsalHttpClientFactory : IMsalHttpClientFactory
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public MsalHttpClientFactory(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public HttpClient GetHttpClient()
        {
            // Returns a new client from the factory each time MSAL asks; handler pooling is left
            // to the factory.
            return _httpClientFactory.CreateClient();
        }
    }
}
