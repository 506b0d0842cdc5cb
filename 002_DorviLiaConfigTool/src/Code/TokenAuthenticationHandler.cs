/*
 * Authenticates ASP.NET Core requests in one of two modes, chosen per request by the deployed
 * config cache. Public API paths and the favicon pass through with no result. With Keycloak off, a
 * request succeeds with a name taken from a Basic Authorization header, or a fixed fallback name.
 * With Keycloak on, the Authorization header must hold a JWT signed by the cached RSA public key,
 * unexpired, and naming ConfigAdmin in its resource_access claim. Token failures are audited when
 * auditing is enabled and are returned as authentication failures.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigTool.Code
{
    public class TokenAuthenticationHandler : AuthenticationHandler<TokenAuthenticationOptions>
    {
        private readonly ILogger _logger;
        private readonly DeployedConfigCache _deployedConfigCache;
        private readonly IAuditLogger _auditLogger;

        public IServiceProvider ServiceProvider { get; set; }

        public TokenAuthenticationHandler(
            IOptionsMonitor<TokenAuthenticationOptions> options,
            ILoggerFactory loggerFactory,
            UrlEncoder encoder,
            IServiceProvider serviceProvider,
            DeployedConfigCache deployedConfigCache,
            IAuditLogger auditLogger,
            ILogger<TokenAuthenticationHandler> logger)
            : base(options, loggerFactory, encoder)
        {
            _logger = logger;
            ServiceProvider = serviceProvider;
            _deployedConfigCache = deployedConfigCache;
            _auditLogger = auditLogger;
        }

        /// <summary>
        /// Audits the failure when the audit logger asks for it, then wraps the reason in a failed
        /// result. The audit command is recorded as HandleAuthenticateAsync because that is the
        /// only caller. The reason is stored as the audit error.
        /// </summary>
        private Task<AuthenticateResult> FailureToAuthenticate( string reason )
        {
            if(_auditLogger.ShouldAudit())
            {
                var auditCommand = string.Concat(typeof(TokenAuthenticationHandler).FullName,".", "HandleAuthenticateAsync");
                var details = new AuditDetails(auditCommand, Context, null, "Authentication"){ Error = reason};
                _auditLogger.AuditFailure(details);
            }

            return Task.FromResult(AuthenticateResult.Fail(reason));
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            //we want to skip the filter on our /api/public controller.
            if (Context.Request.Path.StartsWithSegments(new PathString("/api/public")) ||
                Context.Request.Path.StartsWithSegments(new PathString("/config/api/public")) ||
                Context.Request.Path.StartsWithSegments(new PathString("/favicon.ico")))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // The mode is read on each request. With Keycloak off, the ticket is built from the
            // Basic header's user name alone and carries just a Name claim.
            if(!_deployedConfigCache.KeyCloakTurnedOn)
            {
                var username = GetBasicAuthUsername(Request.Headers);
                var claims = new[] { new Claim(ClaimTypes.Name, username) };
                var identity = new ClaimsIdentity(claims, nameof(TokenAuthenticationHandler));
                var claimsPrincipal = new ClaimsPrincipal(identity);
                var ticket = new AuthenticationTicket(claimsPrincipal, Scheme.Name);

                return Task.FromResult(AuthenticateResult.Success(ticket));
            }
            
            //KEYCLOAK STARTS.
            
                // check you Authorization header does not exist
            if (!Request.Headers.ContainsKey("Authorization"))
            {
                // A missing header yields NoResult rather than Fail, so no audit entry is written.
                return Task.FromResult(AuthenticateResult.NoResult());
            }

                //check for Authz header. 
            var authz = Request.Headers.Authorization.ToString().Normalize(NormalizationForm.FormKC);
            // The header value was NFKC-normalized just above. A header that is present but empty
            // is treated like a missing one.
            if (string.IsNullOrEmpty(authz))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // An empty cached public key skips validation and falls through to the failure below.
            // The whole normalized header value is what gets passed on as the token.
            if (!string.IsNullOrEmpty(_deployedConfigCache.ConfigKeycloakPublicKey) &&
                IsTokenValid(authz, _deployedConfigCache.ConfigKeycloakPublicKey))
            {
                // The raw header value is kept as a token claim. A Name claim is added only when
                // preferred_username is present, so the identity may have no name.
                var claims = new[] { new Claim("token", authz) };
                var username = GetKeycloakUsername(authz);

                if ( !string.IsNullOrEmpty(username) )
                {
                    claims = claims.Concat( new[] { new Claim(ClaimTypes.Name, username)}).ToArray();
                }

                var identity = new ClaimsIdentity(claims, nameof(TokenAuthenticationHandler));
                var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name);
                return Task.FromResult(AuthenticateResult.Success(ticket));
            }

            return FailureToAuthenticate("Token is invalid");
        }

        /// <summary>
        /// Takes the text after 'Basic ', base64-decodes it as UTF-8 and returns the part before
        /// the first colon. For example, 'YWxpY2U6c2VjcmV0' decodes to 'alice:secret' and yields
        /// 'alice'. Without a Basic header, the fixed name 'Basic Auth User' is returned.
        /// </summary>
        private string GetBasicAuthUsername(IHeaderDictionary headers)
        {
            if (headers.ContainsKey("Authorization"))
            {
                string authorization = headers["Authorization"];

                authorization = authorization?.Normalize(NormalizationForm.FormKC);

                if (authorization?.StartsWith("Basic ") == true)
                {
                    var encodedUsernamePassword = authorization.Substring("Basic ".Length).Trim();
                    var decodedUsernamePassword = Encoding.UTF8.GetString(Convert.FromBase64String(encodedUsernamePassword));
                    var usernamePassword = decodedUsernamePassword.Split(':', 2);
                    string username = usernamePassword[0];
                    return username;
                }
                return "Basic Auth User";
            }
            return "Basic Auth User";
        }

        /// <summary>
        /// Reads the token without validating it, since it is called only after IsTokenValid has
        /// passed. Returns an empty string when preferred_username is absent.
        /// </summary>
        private string GetKeycloakUsername(string token)
        {
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jsonToken = handler.ReadJwtToken(token);
            var username = jsonToken.Claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value;
            return username ?? string.Empty;
        }

        /// <summary>
        /// The key must be the base64 of a DER SubjectPublicKeyInfo RSA key. The signature, the
        /// presence of an expiry and the lifetime are checked; issuer and audience are not.
        /// </summary>
        private bool IsTokenValid(string token, string key)
        {
            try
            {
                var rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                var parameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters()
                {
                    RequireExpirationTime = true,
                    RequireSignedTokens = true,
                    ValidateAudience = false,
                    ValidateIssuer = false,
                    ValidateLifetime = true,
                    IssuerSigningKey = new Microsoft.IdentityModel.Tokens.RsaSecurityKey(rsa)
                };

                var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jsonToken = tokenHandler.ReadJwtToken(token);
                tokenHandler.ValidateToken(token, parameters, out var securityToken);
                if (securityToken is not System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwtToken)
                {
                    return false;
                }

                // resource_access is matched as text, so any occurrence of ConfigAdmin anywhere in
                // its value passes.
                var claim = jwtToken.Claims.FirstOrDefault(c => c.Type.Equals("resource_access"));
                if (claim == null)
                {
                    return false;
                }

                if (claim == null || !claim.Value.Contains("ConfigAdmin"))
                {
                    _logger.JalviviaInformation("User token did not include the role ConfigAdmin");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // The comparison is by exact type. Only ArgumentException and
                // ArgumentNullException themselves are logged as an invalid token at information
                // level. Every other exception, including subclasses of these two, is logged as an
                // error. All cases return false.
                if (e.GetType() == typeof(ArgumentException) || e.GetType() == typeof(ArgumentNullException))
                {
                    _logger.JalviviaInformation("Request with invalid token!");
                }
                else
                {
                    _logger.JalviviaError($"Could not validate token, {e}");
                }

                return false;
            }
        }
    }
}
