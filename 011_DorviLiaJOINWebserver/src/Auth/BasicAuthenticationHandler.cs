/*
 * Authenticates requests with HTTP Basic credentials checked against the users in
 * JoinWebServerConfiguration, building a principal from the username and the user's configured
 * role. Each attempt whose credentials contain a colon is reported to StatusDataManager under
 * EwsAuthSuccess, with "true" or "false" and the MacroVersion header. A wrong password sets the
 * Replace401With403 item that Replace401With403AuthorizationResultHandler turns into 403. A
 * missing or unusable header only draws a 401 challenge when APIEWSEmulatorBasicAuthEnabled is on.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using static DorviLia.Appliance.Core.Library.Keys.EndpointHealthCheckKeys;

namespace DorviLia.JOIN.Webserver.Auth
{
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly ILogger<BasicAuthenticationHandler> _logger;
        private readonly JoinWebServerConfiguration _configuration;
        private readonly StatusDataManager _statusDataManager;

        /// <summary>
        /// The base class gets a wrapping factory that returns one logger of a fixed category
        /// whatever category it is asked for, while this handler's own messages go through the
        /// injected _logger.
        /// </summary>
        public BasicAuthenticationHandler(JoinWebServerConfiguration configuration, StatusDataManager statusDataManager, IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory loggerFactory, UrlEncoder encoder, ILogger<BasicAuthenticationHandler> logger) : base(options, new AuthenticationHandlerLoggerFactory(loggerFactory), encoder)
        { 
            _configuration = configuration;
            _statusDataManager = statusDataManager;
            _logger = logger;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // Check if the endpoint has [AllowAnonymous] applied
            if (Context.GetEndpoint()?.Metadata?.GetMetadata<IAllowAnonymous>() is not null)
            {
                return AuthenticateResult.NoResult();
            }

            Request.Headers.TryGetValue("X-Forwarded-For", out var remoteIp);
            Request.Headers.TryGetValue("MacroVersion", out var macroVersion);
            var authHeader = Request.Headers["Authorization"].ToString();
            if (authHeader != null && authHeader.StartsWith("basic", StringComparison.OrdinalIgnoreCase))
            {

                // The scheme word and one space are cut off, then the rest is Base64-decoded as
                // UTF-8.
                var token = authHeader.Substring("Basic ".Length).Trim();
                var credentialString = Encoding.UTF8.GetString(Convert.FromBase64String(token));
                // Only the first colon splits, so "room1:pa:ss" gives username "room1" and
                // password "pa:ss"; a string with no colon falls through to the checks after this
                // block.
                var separatorIndex = credentialString.IndexOf(':');
                if (separatorIndex != -1)
                {
                    var username = credentialString.Substring(0, separatorIndex);
                    var password = credentialString.Substring(separatorIndex + 1);
                    // The username is compared with EqualsIgnoreCase and the password with exact
                    // string equality; the first matching entry supplies the role.
                    var user = _configuration.Users.FirstOrDefault(x => x.Username.EqualsIgnoreCase(username) && x.Password == password);
                    if (user != null)
                    {
                        _logger.JalviviaDebug($"Successful authentication from {remoteIp} {username}");

                        await _statusDataManager.UpdateStatusAsync(new StatusData { EventKey = username, EventType = EwsAuthSuccess, EventValue = "true", EventMessage = macroVersion });

                        var claims = new[]
                        {
                            new Claim(ClaimTypes.Name, username),
                            new Claim(ClaimTypes.Role, user.Role)
                        };
                        var identity = new ClaimsIdentity(claims, "Basic");
                        var claimsPrincipal = new ClaimsPrincipal(identity);
                        return AuthenticateResult.Success(new AuthenticationTicket(claimsPrincipal, Scheme.Name));
                    }
                    else
                    {
                        // Fail alone would end in 401; this flag makes the authorization step
                        // answer 403 for wrong credentials.
                        Context.Items["Replace401With403"] = true;
                        _logger.JalviviaDebug($"Invalid authentication for {username}");
                        await _statusDataManager.UpdateStatusAsync(new StatusData { EventKey = username, EventType = EwsAuthSuccess, EventValue = "false", EventMessage = macroVersion });
                        return AuthenticateResult.Fail("Invalid authentication");
                    }
                }
            }

            // Reached for a missing header, a non-Basic scheme or credentials without a colon.
            // With the setting on, the challenge is written straight to the response; with it off,
            // NoResult lets the request go on unauthenticated.
            if(_configuration.Settings.APIEWSEmulatorBasicAuthEnabled)
            {
                _logger.JalviviaDebug($"Invalid or missing authentication from {remoteIp}");
                Response.StatusCode = 401;
                Response.Headers.Append("WWW-Authenticate", "Basic realm=\"\"");
                return AuthenticateResult.Fail("Invalid authentication");
            }

            return AuthenticateResult.NoResult();
            
        }
    }
}
