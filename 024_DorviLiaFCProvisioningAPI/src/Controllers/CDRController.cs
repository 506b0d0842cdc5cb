/*
 * Returns completed gateway call activity CDR rows for the calling tenant. It reads the tenant id
 * from HttpContext.Items and passes it, together with the row limit and an optional modified-after
 * cutoff, to the repository. The AuthorizeTenantIdAttribute filter refuses requests without a
 * tenant id before this action runs.
 */
using Microsoft.AspNetCore.Mvc;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Models;
using DorviLia.FC.Database;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

[Produces("application/json")]
[Route("api/cdr")]
[ApiController]
[ApiVersion("4.0")]
[ServiceFilter<AuthorizeTenantIdAttribute>]
public class CDRController : ControllerBase
{
    private ISynergyConnectRepository repository;
    private ILogger<CDRController> logger;

    public CDRController(ISynergyConnectRepository repository, ILogger<CDRController> logger)
    {
        this.repository = repository;
        this.logger = logger;
    }

    [HttpGet("completed")]
    [ApiVersion("4.0")]
    public async Task<List<GatewayCallActivityCdrModel>> GetCompletedCdrs([FromQuery] int limit = 500, [FromQuery] DateTimeOffset? modifiedAtAfter = null)
    {
        // The action repeats the filter's check using IsNullOrWhiteSpace, so a whitespace-only id
        // that passes the filter's IsNullOrEmpty test is still refused here.
        string tenantId = HttpContext.Items["TenantId"]?.ToString()!;

        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new UnauthorizedAccessException("TenantId was empty.");
        }

        List<GatewayCallActivityCdrModel> cdrs = await repository.GetCompletedGatewaycallActivitiesForCdr(tenantId, limit, modifiedAtAfter);

        logger.JalviviaDebug($"Returning '{cdrs.Count}' completed CDR rows for tenant '{tenantId}'.");

        return cdrs;
    }
}
