/*
 * Records a heartbeat for the calling tenant: it resolves the tenant id from HttpContext.Items to
 * its service provider tenant, logs the contract and customer name, and inserts a heartbeat under
 * that tenant's record id. Failures inside the try are logged and swallowed, so the caller is not
 * told when no heartbeat was stored.
 */
using Microsoft.AspNetCore.Mvc;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

/// <summary>
/// Controller for heartbeat operations
/// </summary>
[ApiVersion("1.0")]
[ApiVersion("2.0")]
[Route("api/heartbeat")]
[Produces("application/json")]
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class HeartbeatController : ControllerBase
{
    ISynergyConnectRepository _synergyConnectRepository;
    ILogger<HeartbeatController> _logger;

    public HeartbeatController(ISynergyConnectRepository synergyConnectRepository, ILogger<HeartbeatController> logger)
    {
        _synergyConnectRepository = synergyConnectRepository;
        _logger = logger;
    }

    /// <summary>
    /// API for inserting a heartbeat from this tenantId.
    /// </summary>
    /// <returns>200 OK</returns>
    [HttpPost]
    public async Task Heartbeat()
    {
        // The null-forgiving ! means a missing TenantId item throws here, outside the try, so that
        // case is not caught below.
        var tenantId = HttpContext.Items["TenantId"]!.ToString();
        try
        {
            var serviceProviderTenant = await _synergyConnectRepository.GetServiceProviderTenantByTenantId(tenantId);
            _logger.JalviviaInformation($"Got heartbeat from tenantId {tenantId} (ContractId: {serviceProviderTenant!.ContractId}, CustomerName: \"{serviceProviderTenant!.CustomerName}\")");
            await _synergyConnectRepository.InsertHeartbeat(serviceProviderTenant!.Id!);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Error when inserting heartbeat: " + ex.Message);
        }
    }
}
