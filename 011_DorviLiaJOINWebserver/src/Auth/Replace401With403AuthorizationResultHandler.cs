using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace DorviLia.JOIN.Webserver.Auth
{
    public class Replace401With403AuthorizationResultHandler : IAuthorizationMiddlewareResultHandler
    {
        /// <summary>
        /// This class is used to replace 401 Unauthorized with 403 Forbidden
        /// https://web.archive.org/web/20250611225315/https://github.com/dotnet/aspnetcore/issues/29704
        /// </summary>
        private readonly AuthorizationMiddlewareResultHandler _defaultHandler = new();

        public async Task HandleAsync(
            RequestDelegate next,
            HttpContext context,
            AuthorizationPolicy policy,
            PolicyAuthorizationResult authorizeResult)
        {
            // If the supplied credentials were invalid, provide a 403 response.
            if (context.Items.ContainsKey("Replace401With403"))
            {
                // The key is set only when credentials were sent but matched no user, and only its
                // presence counts. It is checked before the authorization result, so even an
                // authorized outcome is turned into 403.
                context.Response.StatusCode = 403;
                // Returning without calling next ends the request with an empty 403 body.
                return;
            }

            // Fall back to the default implementation.
            await _defaultHandler.HandleAsync(next, context, policy, authorizeResult);
        }
    }
}
