/*
 * Runs the Google OAuth authorization-code flow for a calendar connection. It builds the consent
 * URL, exchanges the returned code for a refresh token and the signed-in user's email, and later
 * turns the saved refresh token into access tokens or a UserCredential. Every public method builds
 * a new GoogleAuthorizationCodeFlow from the connection's client ID and decrypted client secret,
 * so no flow is kept between calls. All outbound HTTP, including ID-token validation, goes through
 * a client factory chosen at call time. The expected order is the authorization URL, then the code
 * exchange with the same redirect URI, then refresh or credential creation once the refresh token
 * is saved on the connection.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Http;
using Google.Apis.Oauth2.v2;
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Integrations.GoogleCalendar;
using System.Net;

namespace DorviLia.ConfigV2.Helpers
{
    public class GoogleRefreshTokenFetcher
    {
        /// <summary>
        /// OpenID and email make Google return an ID token carrying the user's address; the other
        /// two scopes grant read-only calendar access and read-only access to directory resource
        /// calendars.
        /// </summary>
        private static readonly string[] Scopes =
        [
            Oauth2Service.Scope.Openid,
            Oauth2Service.Scope.UserinfoEmail,
            CalendarService.Scope.CalendarReadonly,
            DirectoryService.Scope.AdminDirectoryResourceCalendarReadonly
        ];
        private IConfigV2WebProxyFactory _webProxyFactory;
        public GoogleRefreshTokenFetcher(IConfigV2WebProxyFactory webProxyFactory)
        {
            _webProxyFactory = webProxyFactory;
        }
        public string CreateAuthorizationUrl(GoogleCalendarWithUserAccount googleConnection, string redirectUri, string state)
        {
            AuthorizationCodeRequestUrl authorizationRequestUrl = CreateFlow(googleConnection).CreateAuthorizationCodeRequest(redirectUri);
            // Google echoes the state back on the redirect, so the caller can match the callback
            // to this request.
            authorizationRequestUrl.State = state;
            return authorizationRequestUrl.Build().AbsoluteUri;
        }
        /// <summary>
        /// Asked again for each flow and each token validation, so every request uses whatever
        /// proxy the factory returns at that moment, falling back to a logging client when there is
        /// none.
        /// </summary>
        private HttpClientFactory GetHttpClientFactory()
        {
            WebProxy? webProxy = _webProxyFactory.CreateWebProxyForCalendar();
            if (webProxy != null)
            {
                return new ProxyHttpClientFactory(webProxy);
            }
            return new LoggingHttpClientFactory();
        }
        /// <summary>
        /// The redirectUri must be the one used to build the authorization URL, because Google
        /// checks that it matches during the exchange. The refresh token is returned as plain text.
        /// </summary>
        public async Task<(string RefreshToken, string UserEmail)> ExchangeCodeForRefreshTokenAsync(GoogleCalendarWithUserAccount googleConnection, string code,
            string redirectUri, CancellationToken cancellationToken = default)
        {
            TokenResponse token = await CreateFlow(googleConnection)
                .ExchangeCodeForTokenAsync(GetUserId(googleConnection), code, redirectUri, cancellationToken);

            // Without a refresh token the connection could not renew access later, so the exchange
            // fails here rather than returning an unusable result.
            if (string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                throw new InvalidOperationException("Google did not return a refresh token. Revoke the app grant in Google and authorize again.");
            }
            string refreshToken = token.RefreshToken;

            // Identify the connector by the email address in the ID token, validated against the client ID as audience.
            string userEmail = await GetUserEmail(token.IdToken, googleConnection.ClientId);

            return (refreshToken, userEmail);
        }
        /// <summary>
        /// Returns an empty string when no ID token came back or the token has no email. A bad
        /// signature, a wrong audience or an expired token makes ValidateAsync throw to the caller.
        /// </summary>
        private async Task<string> GetUserEmail(string idTokenString, string clientId)
        {
            if (string.IsNullOrEmpty(idTokenString))
            {
                return "";
            }

            var payload = await Google.Apis.Auth.GoogleJsonWebSignature.ValidateAsync(idTokenString, new Google.Apis.Auth.GoogleJsonWebSignature.ValidationSettings
            {
                Audience = new[] { clientId },
                HttpClientFactory = GetHttpClientFactory()
            });
            return payload.Email ?? "";
        }

        public async Task<TokenResponse> RefreshAccessTokenAsync(GoogleCalendarWithUserAccount googleConnection, CancellationToken cancellationToken = default)
        {
            // The saved refresh token is decrypted only for this request. A null response or an
            // empty access token is turned into an exception, so callers always get a usable
            // access token.
            TokenResponse token = await CreateFlow(googleConnection).RefreshTokenAsync(GetUserId(googleConnection), EncryptionHelper.tryDecrypt(googleConnection.RefreshToken), cancellationToken);
            if (token == null || string.IsNullOrWhiteSpace(token.AccessToken))
            {
                throw new InvalidOperationException("Google token refresh did not return an access token.");
            }

            return token;
        }

        /// <summary>
        /// The credential starts with only a refresh token and no access token, so the library has
        /// to refresh through this same flow before the first API call.
        /// </summary>
        public UserCredential CreateUserCredential(GoogleCalendarWithUserAccount googleConnection)
        {
            return new UserCredential(CreateFlow(googleConnection), GetUserId(googleConnection),
                new TokenResponse { RefreshToken = EncryptionHelper.tryDecrypt(googleConnection.RefreshToken) });
        }

        /// <summary>
        /// Prompt "consent" shows the consent screen every time, which is what makes Google issue a
        /// refresh token again. IncludeGrantedScopes carries forward scopes the user granted
        /// earlier.
        /// </summary>
        private GoogleAuthorizationCodeFlow CreateFlow(GoogleCalendarWithUserAccount googleConnection)
        {
            return new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets
                {
                    ClientId = googleConnection.ClientId,
                    ClientSecret = EncryptionHelper.tryDecrypt(googleConnection.ClientSecret)
                },
                IncludeGrantedScopes = true,
                Prompt = "consent",
                Scopes = Scopes,
                HttpClientFactory = GetHttpClientFactory(),
            });
        }

        /// <summary>
        /// The user ID keys the flow's token requests. Connections without an Id all share the
        /// fixed key "google-calendar".
        /// </summary>
        private string GetUserId(GoogleCalendarWithUserAccount googleConnection)
        {
            if (!string.IsNullOrWhiteSpace(googleConnection.Id))
            {
                return googleConnection.Id;
            }

            return "google-calendar";
        }
    }
}
