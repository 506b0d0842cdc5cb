/*
 * Calls a Keycloak server's token endpoint and admin REST endpoints for the one realm given at
 * construction. GetAccessTokenAsync logs in with the resource owner password grant, using the
 * admin client and admin credentials. The token it returns must then be passed to each admin call,
 * which sends it as a Bearer header; the class itself keeps no token. The admin calls list the
 * realm's clients, create a client from a KeyclaokRealmClientCreate payload, and create a role
 * under a client. Every call throws when the response is missing or its status falls outside
 * 200–299.
 */
using Newtonsoft.Json;
using System.Net;
using System.Text;
using System.Net.Http.Headers;
using DorviLia.Core.Library;

namespace DorviLia.Core.Integrations
{
    public class KeycloakAdminApi
    {
        HttpClient HttpClient;
        string ServerUrl;
        string Realm;
        string AdminRealmClient;
        string AdminUsername;
        string AdminPassword;
        string GetAccessTokenUrl = "{0}/realms/{1}/protocol/openid-connect/token";
        string CreateClientInRealmUrl = "{0}/admin/realms/{1}/clients";
        string GetClientsInRealmUrl = "{0}/admin/realms/{1}/clients";
        string CreateNewUserRoleForClientInRealmUrl = "{0}/admin/realms/{1}/clients/{2}/roles";
        /// <summary>
        /// timeout is in milliseconds, so the default 15000 means 15 s, unlike the seconds used by
        /// the endpoint classes.
        /// </summary>
        public KeycloakAdminApi(string serverUrl, string realm, string adminRealmClient, string adminUsername, string adminPassword, WebProxy? proxy = null, double timeout = 15000)
        {
            ServerUrl = serverUrl;
            Realm = realm;
            AdminRealmClient = adminRealmClient;
            AdminUsername = adminUsername;
            AdminPassword = adminPassword;

            // Any non-null proxy is used, whether or not it has an address; revocation checking
            // follows the CERTIFICATE_REVOCATION_CHECK environment variable and is false by
            // default.
            var clientHandler = new HttpClientHandler()
            {
                Proxy = proxy != null ? proxy : null,
                UseProxy = proxy != null,
                ClientCertificateOptions = ClientCertificateOption.Manual,
                CheckCertificateRevocationList = Library.EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false),
            };
            var loggingHandler = new Library.LoggingHttpRequestHandler(clientHandler);

            HttpClient = new HttpClient(loggingHandler, true)
            {
                Timeout = TimeSpan.FromMilliseconds(timeout)
            };
        }

        /// <summary>
        /// Posts a form-encoded password grant (client_id, username, password, grant_type=password)
        /// and returns only the access token. The expiry and refresh token are discarded, so
        /// callers must request a new token once the old one lapses. Returns null when the body
        /// deserializes to null.
        /// </summary>
        public async Task<string> GetAccessTokenAsync()
        {
            string requestUrl = string.Format(GetAccessTokenUrl, ServerUrl, Realm);
            Dictionary<string, string> accessTokenRequestParameters = new Dictionary<string, string>();
            accessTokenRequestParameters.Add("client_id", AdminRealmClient);
            accessTokenRequestParameters.Add("username", AdminUsername);
            accessTokenRequestParameters.Add("password", AdminPassword);
            accessTokenRequestParameters.Add("grant_type", "password");
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(requestUrl))
            {
                Content = new FormUrlEncodedContent(accessTokenRequestParameters)
            };
            var response = await HttpClient.SendAsync(request);
            // The cast lets the top of the 2xx range be written as a number; the exception message
            // embeds the response's ToString, which includes the status code.
            if (response == null || response.StatusCode < HttpStatusCode.OK || response.StatusCode > (HttpStatusCode)299)
            {
                throw new Exception($"Get access token failed, {response}");
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            var getAccessTokenResponse = JsonConvert.DeserializeObject<KeycloakGetAccessTokenResponse>(responseContent);
            return getAccessTokenResponse?.Access_token;
        }
        /// <summary>
        /// Returns every client of the realm as the server lists it; a null token is sent as an
        /// empty Bearer value.
        /// </summary>
        public async Task<List<KeycloakRealmClientResponse>> GetClientsInRealmAsync(string accessToken)
        {
            string requestUrl = string.Format(GetClientsInRealmUrl, ServerUrl, Realm);
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(requestUrl));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? "");
            var response = await HttpClient.SendAsync(request);
            if (response == null || response.StatusCode < HttpStatusCode.OK || response.StatusCode > (HttpStatusCode)299)
            {
                throw new Exception($"Get access token failed, {response}");
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<KeycloakRealmClientResponse>>(responseContent);
        }

        /// <summary>
        /// Serializes client with default Newtonsoft settings, so properties go out under their C#
        /// names. A successful reply's body is parsed with int.Parse: the method returns true only
        /// for 1, and a body that is not an integer throws FormatException.
        /// </summary>
        public async Task<bool> CreateClientInRealmAsync(KeyclaokRealmClientCreate client, string accessToken)
        {
            string requestUrl = string.Format(CreateClientInRealmUrl, ServerUrl, Realm);
            var stringPayload = JsonConvert.SerializeObject(client);
            var httpContent = new StringContent(stringPayload, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(requestUrl))
            {
                Content = httpContent
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? "");
            var response = await HttpClient.SendAsync(request);
            if (response == null || response.StatusCode < HttpStatusCode.OK || response.StatusCode > (HttpStatusCode)299)
            {
                throw new Exception($"Get access token failed, {response}");
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            return int.Parse(responseContent) == 1;
        }

        /// <summary>
        /// Creates a role under the client whose id fills {2} in the URL. The compositeRole
        /// argument is sent as clientRole, while composite is true in every request; the result
        /// follows the same int.Parse rule as CreateClientInRealmAsync.
        /// </summary>
        public async Task<bool> CreateNewUserRoleForClientInRealmAsync(string accessToken, string roleName, string clientID, bool compositeRole = false)
        {
            string requestUrl = string.Format(CreateNewUserRoleForClientInRealmUrl, ServerUrl, Realm, clientID);
            var stringPayload = JsonConvert.SerializeObject(new
            {
                name = roleName,
                clientRole = compositeRole,
                composite = true
            });
            var httpContent = new StringContent(stringPayload, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(requestUrl))
            {
                Content = httpContent
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? "");
            var response = await HttpClient.SendAsync(request);
            if (response == null || response.StatusCode < HttpStatusCode.OK || response.StatusCode > (HttpStatusCode)299)
            {
                throw new Exception($"Get access token failed, {response}");
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            return int.Parse(responseContent) == 1;
        }

    }

    /// <summary>
    /// Reply from the token endpoint; Newtonsoft matches names without regard to case, so
    /// access_token fills Access_token.
    /// </summary>
    public class KeycloakGetAccessTokenResponse
    {
        public string Access_token { get; set; }
        public int Expires_in { get; set; }
        public int Refresh_expires_in { get; set; }
        public string Refresh_token { get; set; }
        public string Token_type { get; set; }
        /// <summary>
        /// A hyphenated JSON name cannot match any C# property name, so it is mapped explicitly.
        /// </summary>
        [JsonProperty("not-before-policy")]
        public int Not_before_policy { get; set; }
    }

    /// <summary>
    /// Client fields shared by the list response and the create payload.
    /// </summary>
    public class KeyclaokRealmClientBase
    {
        public string ClientId { get; set; }
        public string Name { get; set; }
        public bool SurrogateAuthRequired { get; set; }
        public bool Enabled { get; set; }
        public bool AlwaysDisplayInConsole { get; set; }
        public string ClientAuthenticatorType { get; set; }
        public List<string> RedirectUris { get; set; }
        public List<string> WebOrigins { get; set; }
        public int NotBefore { get; set; }
        public bool BearerOnly { get; set; }
        public bool ConsentRequired { get; set; }
        public bool StandardFlowEnabled { get; set; }
        public bool ImplicitFlowEnabled { get; set; }
        public bool DirectAccessGrantsEnabled { get; set; }
        public bool ServiceAccountsEnabled { get; set; }
        public bool PublicClient { get; set; }
        public bool FrontchannelLogout { get; set; }
        /// <summary>
        /// Typed as object so any JSON shape can be carried; AddBasicDefaultConfig sets Access to
        /// an anonymous object that serializes with view, configure and manage all true.
        /// </summary>
        public object Attributes { get; set; }
        public object AuthenticationFlowBindingOverrides { get; set; }
        public bool FullScopeAllowed { get; set; }
        public List<string> DefaultClientScopes { get; set; }
        public List<string> OptionalClientScopes { get; set; }
        public object Access { get; set; }
    }

    /// <summary>
    /// List entries add the server-side Id to the shared fields.
    /// </summary>
    public class KeycloakRealmClientResponse : KeyclaokRealmClientBase
    {
        public string Id { get; set; }
    }

    public class KeyclaokRealmClientCreate : KeyclaokRealmClientBase
    {
        #region properties
        public string AdminUrl { get; set; }
        public bool AuthorizationServicesEnabled { get; set; }
        public string Protocol { get; set; }
        public string Description { get; set; }
        public string RootUrl { get; set; }
        public string BaseUrl { get; set; }
        public List<string> DefaultRoles { get; set; }

        #endregion properties
        /// <summary>
        /// Fills a create payload with fixed defaults plus the given identity and URLs. A null
        /// redirectUris or webOrigins gives an empty list; a non-null one is copied into a new
        /// list, so later changes to the caller's list do not reach the payload. Fields not set
        /// here keep their C# defaults (false, 0 or null) and are serialized with those values.
        /// </summary>
        public void AddBasicDefaultConfig(string clientId, string clientName, string adminUrl, string clientDescritpion, string rootUrl, string baseUrl,
            List<string> redirectUris, List<string> webOrigins)
        {
            this.AdminUrl = adminUrl;
            this.ClientId = clientId;
            this.Name = clientName;
            this.Enabled = true;
            this.AlwaysDisplayInConsole = false;
            this.Access = new { view = true, configure = true, manage = true };
            this.DirectAccessGrantsEnabled = true;
            this.Protocol = "openid-connect";
            this.Description = clientDescritpion;
            this.RootUrl = rootUrl;
            this.BaseUrl = baseUrl;
            this.ClientAuthenticatorType = "client-secret";
            this.DefaultRoles = new List<string> { "manage-account", "view-profile" };
            this.RedirectUris = new List<string>();
            if (redirectUris != null)
                this.RedirectUris.AddRange(redirectUris);
            this.WebOrigins = new List<string>();
            if (webOrigins != null)
                this.WebOrigins.AddRange(webOrigins);
            this.StandardFlowEnabled = true;
            this.PublicClient = true;
            this.DefaultClientScopes = new List<string> { "web-origins", "role_list", "profile", "roles", "email" };
            this.OptionalClientScopes = new List<string> { "address", "phone", "offline_access", "microprofile-jwt" };
        }
    }
}
