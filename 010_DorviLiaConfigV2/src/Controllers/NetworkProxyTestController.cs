/*
 * Anonymous ping endpoint that answers 204 No Content with no body, so any reply shows that the
 * request reached the app.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DorviLia.ConfigV2.Controllers;

[ApiController]
[AllowAnonymous]
[Microsoft.AspNetCore.Mvc.Route("api/network-proxy-test")]
public class NetworkProxyTestController : ControllerBase
{
    [HttpGet("ping")]
    public IActionResult Ping()
    {
        return NoContent();
    }
}
