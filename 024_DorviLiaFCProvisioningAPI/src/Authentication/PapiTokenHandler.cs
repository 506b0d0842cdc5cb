/*
 * Issues and checks HMAC-SHA512 signed JWTs that carry a tenant id. GenerateToken puts a single
 * TenantId claim into a token valid for seven days, signed with the key from
 * ISecretProviderClusterId. ValidateToken checks a token against that same key, looks the tenant
 * up in the repository and, only if it exists and is active, stores its id in
 * HttpContext.Items["TenantId"]. Every failure in ValidateToken is logged and none is thrown, so
 * callers learn of success only from that item.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ProvisioningAPI.Helpers;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.Primitives;
using DorviLia.FC.Database;

namespace DorviLia.FC.ProvisioningAPI.Authentication
{
    public class PapiTokenHandler : ITokenHandler
    {
        private ISecretProviderClusterId _secretProviderClusterId;
        private ISynergyConnectRepository _synergyConnectRepository;
        private ILogger<PapiTokenHandler> _logger;
        private readonly string _restartMsg;

        public PapiTokenHandler(ISecretProviderClusterId secretProvider, ISynergyConnectRepository synergyConnectRepository, ILogger<PapiTokenHandler> logger)
        {
            _secretProviderClusterId = secretProvider;
            _synergyConnectRepository = synergyConnectRepository;
            _logger = logger;
            // Appended to the invalid-token message so the logged warning tells operators how a
            // client gets a fresh token.
            _restartMsg = "Please try to restart the SUITE that is doing the request (or other services that use PAPI) to get a new token from PAPI";
        }

        public string GenerateToken(string tenantId)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // Already a SHA-512 hex string; its ASCII bytes become the symmetric key, so issuer
            // and validator must be built from the same cluster id.
            var secretToUseHashedAgain = _secretProviderClusterId.GetSecretKey();
            
            // Expiry is enforced on validation with zero clock skew, so a token is rejected from
            // the moment its exp time passes.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                                {
                                    new Claim("TenantId", tenantId)
                                }),
                                Expires = DateTime.UtcNow.AddDays(7),
                                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(
                                    System.Text.Encoding.ASCII.GetBytes(secretToUseHashedAgain)),
                                    SecurityAlgorithms.HmacSha512Signature),
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);

            return tokenHandler.WriteToken(token);
        }

        public async Task ValidateToken(HttpContext context, string token)
        {
            // Empty tokens are logged and ignored; no TenantId item is set.
            if (string.IsNullOrEmpty(token))
            {
                _logger.JalviviaError($"Token is null");
                return;
            }

            try
            {
                // The third argument only labels the log line written when the signature or
                // lifetime check fails.
                var tenantId = GetTenantIdFromTokenUsingSecret(token, _secretProviderClusterId.GetSecretKey(), "CLUSTER_ID");

                // Null means the token failed validation; the thrown exception is caught below and
                // becomes a warning.
                if(tenantId == null)
                {
                    throw new KeyNotFoundException($"Invalid token! {_restartMsg} ");
                }

                var tenant = await _synergyConnectRepository.GetServiceProviderTenantByTenantId(tenantId);

                if (tenant is null)
                {
                    throw new KeyNotFoundException($"Tenant '{tenantId}' does not exists!");
                }
                // An inactive tenant is handled like a missing one: no TenantId item is set.
                if (!tenant.Active)
                {
                    throw new KeyNotFoundException($"Tenant '{tenantId}' is not active!");
                }

                context.Items["TenantId"] = tenantId;
            }
            catch (Exception e)
            {
                // Also catches the InvalidOperationException from a token that validates but has
                // no TenantId claim.
                _logger.JalviviaWarning($"Failed with '{e.Message}' when trying to validate JWT.");
            }
        }

        /// <summary>
        /// Returns null when validation throws or yields no token; otherwise returns the value of
        /// the TenantId claim.
        /// </summary>
        private string GetTenantIdFromTokenUsingSecret(string token, string connectTokenSecret, string securitykeyContextForLog)
        {
            SecurityToken validatedToken = null;
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();

            try
            {
                validatedToken = GetMicrosoftValidatedToken(token, tokenHandler, connectTokenSecret);
                if (validatedToken is null)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Token validation failed when using '{securitykeyContextForLog}' secret.");
                return null;
            }

            // JwtSecurityTokenHandler validates into a JwtSecurityToken, so this cast holds for
            // any token it accepted.
            var jwtToken = (JwtSecurityToken)validatedToken;

	        // First throws when the claim is absent; this sits outside the try above, so the
	        // exception reaches the catch in ValidateToken.
	        var tenantId = jwtToken.Claims.First(x => x.Type == "TenantId").Value;
            
            return tenantId;
        }

        private SecurityToken GetMicrosoftValidatedToken(string token, JwtSecurityTokenHandler handler, string connectTokenSecret)
        {
            var key = System.Text.Encoding.ASCII.GetBytes(connectTokenSecret);
            
            // Signature and, by default, lifetime are checked; issuer and audience are not, and
            // tokens from GenerateToken set neither.
            handler.ValidateToken(token, new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(key),
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero
            }, out var validatedToken);
            return validatedToken;
        }
    }
}
