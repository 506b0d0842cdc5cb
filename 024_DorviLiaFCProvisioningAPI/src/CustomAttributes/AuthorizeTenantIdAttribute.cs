/*
 * Authorization filter that short-circuits a request with a 401 JSON ErrorResponse when
 * HttpContext.Items holds no tenant id. When an id is present it leaves context.Result unset, and
 * the pipeline continues.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ProvisioningAPI.Models;

namespace DorviLia.FC.ProvisioningAPI.CustomAttributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AuthorizeTenantIdAttribute : Attribute, IAuthorizationFilter
{
    private ILogger<AuthorizeTenantIdAttribute> logger;

    public AuthorizeTenantIdAttribute(ILogger<AuthorizeTenantIdAttribute> logger)
    {
        this.logger = logger;
    }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        string tenantId = (string)context.HttpContext.Items["TenantId"]!;
        bool success = !string.IsNullOrEmpty(tenantId);

        if (!success)
        {
            // Trailing slashes are trimmed, so '/api/cdr/completed/' and '/api/cdr/completed' log
            // the same path.
            string path = context.HttpContext.Request.Path.ToString().TrimEnd('/');
            logger.JalviviaWarning("UNAUTHORIZED call to '" + path + "'.");

            context.Result = new JsonResult(new ErrorResponse<string>("Unauthorized"))
            { StatusCode = 401 };
        }
    }
}
