/*
 * Exposes tenant operations under api/tenant. Each action except "alive" takes the request body as
 * a raw string, rejects a null or empty body, deserializes it with Newtonsoft.Json into a request
 * model and passes it to TenantBridge. The action returns the bridge's result, or null when
 * deserialization yields null. Empty or unparsable bodies raise the API's own
 * ApplicationException, except in activate and deactivate, which throw a plain Exception after
 * logging the parse error.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ServiceProviderAPI.Bridges;
using DorviLia.FC.ServiceProviderAPI.Helpers;
using DorviLia.FC.ServiceProviderAPI.Models;
using ApplicationException = DorviLia.FC.ServiceProviderAPI.Helpers.ApplicationException;

namespace DorviLia.FC.ServiceProviderAPI.Controllers
{
    [Route("api/tenant")]
    [ApiController]
    [Produces("application/json")]
    public class TenantController : ControllerBase
    {
        private readonly TenantBridge _tenantBridge;
        private readonly ILogger<TenantController> _logger;

        public TenantController(TenantBridge tenantBridge,
            ILogger<TenantController> logger)
        {
            _tenantBridge = tenantBridge;
            _logger = logger;
        }

        /// <summary>
        /// A liveness probe that returns a fixed string without calling the bridge.
        /// </summary>
        [HttpGet("alive")]
        public string Alive()
        {
            return "I am alive";
        }

        /// <summary>
        /// The list action is a GET that still reads its arguments from the request body, not from
        /// the query string.
        /// </summary>
        [HttpGet("list")]
        public async Task<TenantsListResponse?> GetTenants([FromBody] string? payload)
        {
            // Checked before parsing so a missing body gets a clear message instead of a
            // deserializer error.
            if (string.IsNullOrEmpty(payload))
            {
                throw new ApplicationException("Could not list tenants, the payload is not valid!");
            }

            TenantsListRequest? requestPayload = null;
            try
            {
                // The JSON text "null" deserializes to null without throwing, which is why the
                // null check below exists.
                requestPayload = JsonConvert.DeserializeObject<TenantsListRequest>(payload);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not parse the payload {ex}");
                throw new ApplicationException("Could not list tenants, the payload is not valid!");
            }

            TenantsListResponse? toReturn = null;

            // With a null request the bridge is skipped and the response body is null.
            if (requestPayload is not null)
            {
                // Paging is passed through unchanged; for example Limit 20 and Offset 40 ask the
                // bridge for the third page of twenty.
                toReturn = await _tenantBridge.GetTenants(requestPayload.FromDateUtc, requestPayload.Limit, requestPayload.Offset);
            }

            return toReturn;
        }

        [HttpPost("create")]
        public async Task<TenantResponsePayload?> Create([FromBody]string? payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                throw new ApplicationException("Could not create the tenant, the payload is not valid!");
            }

            TenantRequestPayload? requestPayload = null;
            try
            {
                requestPayload = JsonConvert.DeserializeObject<TenantRequestPayload>(payload);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not parse the payload {ex}");
                throw new ApplicationException("Could not create the tenant, the payload is not valid!");
            }

            TenantResponsePayload? toReturn = null;

            // Same pattern as list: the bridge is called only for a non-null request.
            if (requestPayload is not null)
            {
                toReturn = await _tenantBridge.CreateTenant(requestPayload);
            }

            return toReturn;
        }

        [HttpPut("update")]
        public async Task<TenantBaseResponsePayload?> Update([FromBody]string? payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                throw new ApplicationException("Could not update the tenant, the payload is not valid!");
            }

            TenantRequestPayload? requestPayload = null;
            try
            {
                requestPayload = JsonConvert.DeserializeObject<TenantRequestPayload>(payload);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not parse the payload {ex}");
                throw new ApplicationException("Could not update the tenant, the payload is not valid!");
            }

            TenantBaseResponsePayload? toReturn = null;

            if (requestPayload is not null)
            {
                // Update reuses the create request model; which tenant is changed is left to the
                // bridge's lookup by tenant id.
                toReturn = await _tenantBridge.UpdateTenantByTenantId(requestPayload);
            }

            return toReturn;
        }

        [HttpPut("deactivate")]
        public async Task<string?> Deactivate([FromBody]string? payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                throw new ApplicationException("Could not deactivate tenant, the payload is not valid!");
            }

            TenantRequestPayload? requestPayload = null;
            try
            {
                requestPayload = JsonConvert.DeserializeObject<TenantRequestPayload>(payload);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not parse the payload {ex}");
                // Unlike the other actions, this throws an Exception with no message, so the
                // client gets no parse-specific text.
                throw new Exception();
            }

            string? toReturn = null;

            if (requestPayload is not null)
            {
                // False selects deactivation; Activate calls the same bridge method with true.
                toReturn = await _tenantBridge.ActivateOrDeactivateTenant(requestPayload, false);
            }

            return toReturn;
        }

        [HttpPut("activate")]
        public async Task<string?> Activate([FromBody]string? payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                throw new ApplicationException("Could not activate tenant, the payload is not valid!");
            }

            TenantRequestPayload? requestPayload = null;
            try
            {
                requestPayload = JsonConvert.DeserializeObject<TenantRequestPayload>(payload);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not parse the payload {ex}");
                throw new Exception();
            }

            string? toReturn = null;

            if (requestPayload is not null)
            {
                toReturn = await _tenantBridge.ActivateOrDeactivateTenant(requestPayload, true);
            }

            return toReturn;
        }

        [HttpDelete("delete")]
        public async Task<string?> Delete([FromBody]string? payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                throw new ApplicationException("Could not delete the tenant, the payload is not valid!");
            }

            TenantRequestPayload? requestPayload = null;
            try
            {
                requestPayload = JsonConvert.DeserializeObject<TenantRequestPayload>(payload);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not parse the payload {ex}");
                throw new ApplicationException("Could not delete the tenant, the payload is not valid!");
            }

            string? toReturn = null;

            if (requestPayload is not null)
            {
                // The bridge's string result is returned as is.
                toReturn = await _tenantBridge.DeleteTenant(requestPayload);
            }

            return toReturn;
        }
    }
}
