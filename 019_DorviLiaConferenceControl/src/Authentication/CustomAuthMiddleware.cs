/*
 * Middleware that fills HttpContext.Items for the authorization filters. With OAuth disabled in
 * Config, every request gets an AuthTicket holding the NoAuth role. With OAuth enabled, a token
 * that JwtTokenHandler validates gets a ticket whose roles come from the resource_access claim,
 * plus a UserName item. A request without a valid token gets no ticket, so AdminAuthorizeAttribute
 * and SuperUserAuthorizeAttribute reject it with 401.
 */
using DorviLia.ConferenceControl.Authorization;
using DorviLia.ConferenceControl.Models.Config;
using Newtonsoft.Json;
using System.Net;
using System.Security.Claims;
using System.Text;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.Authentication
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    public class CustomAuthMiddleware
    {
        private readonly RequestDelegate _next;

        private readonly ILogger<CustomAuthMiddleware> _logger;

        private SecretKeyProvider _secretKeyProvider;
        private JwtTokenHandler _jwtTokenHandler;
        private Config _config;

        public CustomAuthMiddleware(RequestDelegate next, SecretKeyProvider secretKeyProvider,
            JwtTokenHandler jWTtokenHandler, Config config, ILogger<CustomAuthMiddleware> logger)
        {
            _next = next;

            _secretKeyProvider = secretKeyProvider;
            _jwtTokenHandler = jWTtokenHandler;
            _config = config;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Takes the last space-separated part of the first Authorization value, so "Bearer
                // abc" gives "abc"; with no header the chain yields null.
                var authHeader = context.Request.Headers["Authorization"]
                    .FirstOrDefault()?.Normalize(NormalizationForm.FormKC).Split(" ")?
                    .Last();

                Microsoft.IdentityModel.Tokens.SecurityToken securityToken = null;

                //if not use oauth
                AuthTicket auth = new();

                if (!_config.UseOAuth)
                {
                    // The ticket is stored first and then changed through the Items lookup; both
                    // refer to the same object, so the filters see the added NoAuth role.
                    context.Items["Ticket"] = auth;
                    ((AuthTicket)context.Items["Ticket"]).UserRoles.Add("NoAuth");
                }
                else
                {
                    //Token exist?
                    if (authHeader != null)
                    {
                        (securityToken, _) = _jwtTokenHandler.HandleToken(authHeader, context, _logger);

                        if (null != securityToken)
                        {
                            context.Items["Ticket"] = auth;
                            var claims = ((System.IdentityModel.Tokens.Jwt.JwtSecurityToken)securityToken)
                             ?.Claims?.ToList();

                            // The contract resolver is built with the configured OAuth client id
                            // and controls how the resource_access JSON maps onto
                            // KeycloakRoleRealm during deserialization.
                            var serializerSettings = new JsonSerializerSettings
                            {
                                ContractResolver = new KeycloakRolesResolver(_config.OAuthClientConfig.ClientId)
                            };

                            var resourceAccess = claims.FirstOrDefault(c => c.Type.Equals("resource_access"));

                            var name = claims.FirstOrDefault(c => c.Type.Equals("name"));
                            var preferred_username = claims.FirstOrDefault(c => c.Type.Equals("preferred_username"));

                            // Roles are added only when resource_access exists and its mapped
                            // Realm holds a non-empty roles list. Otherwise the ticket stays
                            // without roles and the role-checking filters reject it.
                            if (null != resourceAccess)
                            {
                                var keycloakRolesRealm = JsonConvert.
                                    DeserializeObject<KeycloakRoleRealm>(resourceAccess.Value, serializerSettings);
                                var roles = keycloakRolesRealm?.Realm?.roles;

                                if (roles is { Count: > 0 })
                                {
                                    ((AuthTicket)context.Items["Ticket"])
                                        .UserRoles.AddRange(roles);
                                }
                            }

                            // The name claim wins over preferred_username; with neither claim
                            // present, no UserName item is set.
                            if (name != null)
                            {
                                context.Items["UserName"] = name.Value;
                            }
                            else if (preferred_username != null)
                            {
                                context.Items["UserName"] = preferred_username.Value;
                            }
                        }
                    }
                }
                await _next(context);
                return;
            }
            catch (Exception e)
            {
                // Exceptions thrown in this method or by later middleware are logged here and not
                // rethrown.
                _logger.JalviviaError($"Could not read auth token, {e}");
            }
        }

       private void SetUnauthorized()
        {
        }
    }
}
