using Microsoft.AspNetCore.Http;
using DorviLia.FC.ProvisioningAPI.Authentication;

namespace DorviLia.FC.ProvisioningAPI.Middleware
{
    /// <summary>
    /// Reads the bearer token of the request and lets the token handler set Items["TenantId"] when
    /// it is valid. Requests without a valid token go on without a TenantId, so the tenant filter
    /// refuses them.
    /// </summary>
    public class AuthMiddleware
    {
        private readonly RequestDelegate _next;

        public AuthMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, ITokenHandler tokenHandler)
        {
            string authorization = context.Request.Headers.Authorization.FirstOrDefault();
            if (!string.IsNullOrEmpty(authorization))
            {
                string token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? authorization.Substring("Bearer ".Length).Trim()
                    : authorization.Trim();
                await tokenHandler.ValidateToken(context, token);
            }

            await _next(context);
        }
    }
}
