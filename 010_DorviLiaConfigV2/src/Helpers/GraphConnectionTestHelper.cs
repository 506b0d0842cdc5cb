/*
 * Tests a Graph connection by acquiring an app access token and reading the permissions it grants.
 * Success or failure is reported in a ConnectionTestResult instead of being thrown. On success the
 * passed connection is also marked Connected, which changes the caller's object. Permissions are
 * gathered from the "roles" claim, which holds application permissions, and from the "scp" claim,
 * which holds delegated scopes.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Library.Log.ModernLog;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace DorviLia.ConfigV2.Helpers
{
    public class GraphConnectionTestHelper : IGraphConnectionTestHelper
    {
        private IGraphClientFactory _graphClientFactory;
        private readonly ILogger<GraphConnectionTestHelper> logger;
        public GraphConnectionTestHelper(ILoggerFactory loggerFactory, IGraphClientFactory graphClientFactory)
        {
            _graphClientFactory = graphClientFactory;
            logger = loggerFactory.CreateLogger<GraphConnectionTestHelper>();
        }
        public async Task<ConnectionTestResult> TestGraphCredentials(GraphConnection graphConnection)
        {
            var result = new ConnectionTestResult();

            try
            {
                var graphClient = _graphClientFactory.CreateGraphClient(
                    graphConnection.ClientId,
                    graphConnection.TenantId,
                    EncryptionHelper.tryDecrypt(graphConnection.ClientSecret),
                    graphConnection.MicrosoftEnvironment);

                // Acquiring the token is the actual credential check. A wrong client ID, secret or
                // tenant throws here, and the method then reports the failure.
                await graphClient.AuthenticationProvider.AcquireAccessToken();

                JwtSecurityToken? accessToken = graphClient.AuthenticationProvider.Token;

                result.GrantedPermissions = accessToken.Claims
                    .Where(c => c.Type == "roles")
                    .Select(c => c.Value)
                    .ToList();

                // The scp claim holds one string of scopes. Splitting on spaces and commas turns
                // "User.Read Calendars.Read" into two entries, which are added after the roles.
                result.GrantedPermissions.AddRange(accessToken.Claims
                    .Where(c => c.Type == "scp")
                    .SelectMany(c => c.Value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
                    .Select(c => c.Trim()));

                // Connected is only ever set to true here. The failure path leaves its existing
                // value unchanged.
                graphConnection.Connected = true;
                result.ConnectionSuccess = true;
            }
            catch (Exception ex)
            {
                logger.JalviviaDebug($"Failed to connect to graph connection Exception message: {ex.Message}");
                // A failure is reported three ways: the raw message, a friendlier message from
                // GraphExceptionHelper, and the exception itself for detailed logging.
                result.ConnectionSuccess = false;
                result.ErrorMessage = ex.Message;
                result.SimpleErrorMessage = GraphExceptionHelper.GetFriendlyErrorMessage(ex);
                result.FullException = ex;
            }

            return result;
        }
    }
    /// <summary>
    /// Result of a connection test. GrantedPermissions starts as an empty list, and the message
    /// strings start empty rather than null.
    /// </summary>
    public class ConnectionTestResult
    {
        public bool ConnectionSuccess { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string SimpleErrorMessage { get; set; } = string.Empty;
        public Exception? FullException { get; set; }
        public List<string> GrantedPermissions = new();

    }
}
