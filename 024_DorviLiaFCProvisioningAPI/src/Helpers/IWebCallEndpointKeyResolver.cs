/*
 * Contract for deriving a WebCallEndpointKey from an HTTP request's context.
 */
using Microsoft.AspNetCore.Http;

namespace DorviLia.FC.ProvisioningAPI.Helpers
{
    public interface IWebCallEndpointKeyResolver
    {
        WebCallEndpointKey Resolve(HttpContext context);
    }
}
