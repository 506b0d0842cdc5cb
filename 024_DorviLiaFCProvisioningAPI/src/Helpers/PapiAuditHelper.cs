/*
 * Wraps an audit logger so request code can record the success or failure of a functionality
 * against the current request. Each call first asks the logger whether auditing is on and returns
 * at once if not. Otherwise it builds AuditDetails from the code location, the HttpContext, the
 * functionality and a tenant label taken from the request's items.
 */
using Microsoft.AspNetCore.Http;
using DorviLia.Appliance.Core.Library.Audit;

namespace DorviLia.FC.ProvisioningAPI.Helpers;
public interface IPapiAuditHelper
{
    bool ShouldAudit { get; }
    void AuditFailure(HttpContext httpContext, string codeLocation, string functionality, string extraDetails, string error);
    void AuditSuccess(HttpContext httpContext, string codeLocation, string functionality = null, string extraDetails = null);
}


public class PapiAuditHelper : IPapiAuditHelper
{
    public PapiAuditHelper(IAuditLogger auditLogger)
    {
        Logger = auditLogger;
    }

    public void AuditFailure(HttpContext httpContext, string codeLocation, string functionality, string extraDetails, string error)
    {
        if (Logger.ShouldAudit() == false)
        {
            return;
        }

        Logger.AuditFailure(new AuditDetails(codeLocation, httpContext, TenantidFromContext(httpContext), functionality)
        {
            ExtraDetails = extraDetails,
            Error = error
        });
    }

    public void AuditSuccess(HttpContext httpContext, string codeLocation, string functionality = null, string extraDetails = null)
    {
        if (Logger.ShouldAudit() == false)
        {
            return;
        }

        Logger.AuditSuccess(new AuditDetails(codeLocation, httpContext, TenantidFromContext(httpContext), functionality)
        {
            ExtraDetails = extraDetails
        });
    }

    /// <summary>
    /// Returns null when no TenantId item is set on the request; otherwise it formats the item, so
    /// an item 42 gives TenantId='42'.
    /// </summary>
    private string TenantidFromContext(HttpContext httpContext)
    {
        if (httpContext.Items["TenantId"] == null)
        {
            return null;
        }

        return $"TenantId='{httpContext.Items["TenantId"]}'";
    }

    private readonly IAuditLogger Logger;

    public bool ShouldAudit => Logger.ShouldAudit();
}
