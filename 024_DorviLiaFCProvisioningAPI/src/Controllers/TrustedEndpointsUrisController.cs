/*
 * Accepts a POST of any JSON body on the trusted endpoint URIs save route for authorized tenants
 * and returns 200 OK without reading the body.
 */
using Microsoft.AspNetCore.Mvc;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

[Produces("application/json")]
[Route("api/trustedendpointuris")]
[ApiVersion("4.0")]
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class TrustedEndpointsUrisController : ControllerBase
{
    [HttpPost("save")]
    public IActionResult SaveTrustedEndpointUris([FromBody] object inputData)
    {
        return Ok();
    }
}
