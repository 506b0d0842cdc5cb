/*
 * Contract for auditing an HTTP request's success or failure, with its code location and details,
 * and for saying whether auditing is on.
 */
using Microsoft.AspNetCore.Http;

namespace DorviLia.FC.ProvisioningAPI.Helpers
{
    public interface IPapiAuditHelper
    {
        void AuditFailure(HttpContext httpContext, string codeLocation, string functionality, string extraDetails, string error);
        void AuditSuccess(HttpContext httpContext, string codeLocation, string functionality = null, string extraDetails = null);
        bool ShouldAudit { get; }
    }
}
