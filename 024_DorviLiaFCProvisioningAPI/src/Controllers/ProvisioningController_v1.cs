/*
 * HTTP endpoints that create, update, deactivate and query FC gateways for the calling tenant.
 * Each action takes the body as a raw JSON string and deserializes it with Newtonsoft into
 * GatewayPayloadRequest_v1. A parse error is wrapped in Helpers.ApplicationException that quotes
 * at most the first 200 characters of the payload. Create and update hand the converted gateway
 * call to IGatewayCallsBridge, while deactivate and status go to ISynergyConnectRepository
 * directly, using the tenant id from HttpContext.Items. When the audit helper's ShouldAudit is
 * set, each successful action is audited under the controller's full type name plus the method
 * name, with the request id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.ProvisioningAPI.Bridges;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.Helpers;
using DorviLia.FC.ProvisioningAPI.Models;
using DorviLia.FC.Library.Models;


namespace DorviLia.FC.ProvisioningAPI.Controllers
{
    /// <summary>
    /// Every action runs behind the AuthorizeTenantIdAttribute service filter, which ServiceFilter
    /// resolves from the DI container.
    /// </summary>
    [ApiVersion("1.0")]
    [Produces("application/json")]
    [Route("api/provisioning")]
    [ApiController]
    [ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
    public class ProvisioningController_v1 : ControllerBase
    {
        #region CTOR

        public ProvisioningController_v1(ISynergyConnectRepository connectrepository,
                                        IGatewayCallsBridge gatewayCallsBridge,
                                        IPapiAuditHelper auditLogger,
                                        ILogger<ProvisioningController_v1> logger)
        {
            _repository = connectrepository;
            _kairosService = gatewayCallsBridge;
            _auditHelper = auditLogger;
            _logger = logger;
        }

        #endregion

        #region VARIABLES

        private ISynergyConnectRepository _repository;
        /// <summary>
        /// Create and update pass the whole persistence step to this bridge and build their
        /// responses from the gateway call it returns.
        /// </summary>
        private IGatewayCallsBridge _kairosService;
        private IPapiAuditHelper _auditHelper;
        private readonly ILogger<ProvisioningController_v1> _logger;

        #endregion


        #region PUBLIC METHDOS

        #region NEW
        [HttpPost("gateways/new")]
        public async Task<GatewayPayloadResponse_v1> NewGateway([FromBody] string data)
        {
            // Declared nullable because the JSON text null deserializes to null without throwing;
            // the code below then skips the bridge call.
            GatewayPayloadRequest_v1? desData = null;
            try
            {
                desData = JsonConvert.DeserializeObject<GatewayPayloadRequest_v1>(data);
            }
            catch (Exception e)
            {
                // TextHelper.GetFirstX limits the payload excerpt to 200 characters, so a large
                // body does not end up in full inside the exception message.
                throw new Helpers.ApplicationException("Could not create new FC gateway (" + e.Message + "), payload is invalid! " + Appliance.Core.Library.Helpers.Text.TextHelper.GetFirstX(data, 200, "[..]"));
            }

            try
            {
                Library.Models.GatewayCall gatewayCallResult = null;
                if (desData != null)
                    gatewayCallResult = await _kairosService.CreateAndSaveNewGatewaycallVeldelorStyle(desData.ToGatewayCall());
                // A null deserialized body and a null bridge result both end here, so the response
                // is never built from a missing gateway call.
                if (gatewayCallResult == null)
                    throw new Helpers.ApplicationException("Could not create FC gateway, gateway is not found " + data);

                GatewayPayloadResponse_v1 response = new GatewayPayloadResponse_v1();
                response.FromGatewayCall(gatewayCallResult);

                if (_auditHelper.ShouldAudit)
                {
                    string apiCallDescription = typeof(ProvisioningController_v1).FullName + "." + nameof(NewGateway);
                    // desData is non-null at this point, because a null body would have thrown
                    // above.
                    _auditHelper.AuditSuccess(HttpContext, apiCallDescription, null, "Id:" + desData.Id);
                }

                // Only the first SIP URI goes into the information log; the full raw payload
                // follows at debug level.
                _logger.JalviviaInformation($"Created new gateway {response.Id} with uri {response.SipUri.FirstOrDefault()} for tenant {response.TenantId}");
                _logger.JalviviaDebug(data);

                return response;
            }
            catch (AccessViolationException avex)
            {
                _logger.JalviviaWarning(avex, avex.Message);
                throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
            }
        }
        #endregion


        #region UPDATE
        [HttpPut("gateways/update")]
        public async Task<GatewayPayloadResponse_v1> UpdateGateway([FromBody] string data)
        {
            GatewayPayloadRequest_v1? desData = null;
            try
            {
                desData = JsonConvert.DeserializeObject<GatewayPayloadRequest_v1>(data);
            }
            catch (Exception e)
            {
                throw new Helpers.ApplicationException("Could not update FC gateway (" + e.Message + "), payload is invalid! " + Appliance.Core.Library.Helpers.Text.TextHelper.GetFirstX(data, 200, "[..]"));
            }

            try
            {
                Library.Models.GatewayCall gatewayCallResult = null;
                if (desData != null)
                    gatewayCallResult = await _kairosService.Update_gateway(desData.ToGatewayCall());

                GatewayPayloadResponse_v1 response = new GatewayPayloadResponse_v1();
                response.FromGatewayCall(gatewayCallResult);

                if (_auditHelper.ShouldAudit)
                {
                    string apiCallDescription = typeof(ProvisioningController_v1).FullName + "." + nameof(UpdateGateway);
                    _auditHelper.AuditSuccess(HttpContext, apiCallDescription, null, "Id:" + desData.Id);
                }

                _logger.JalviviaInformation($"Updated gateway {response.Id} with uri {response.SipUri.FirstOrDefault()} for tenant {response.TenantId}");
                _logger.JalviviaDebug(data);

                return response;
            }
            catch (AccessViolationException avex)
            {
                _logger.JalviviaWarning(avex, avex.Message);
                throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
            }
        }

        #endregion


        #region DELETE

        [HttpDelete("gateways/delete")]
        public async Task<string> SetGatewaysInactive([FromBody] string data)
        {
            GatewayPayloadRequest_v1? desData = null;
            try
            {
                desData = JsonConvert.DeserializeObject<GatewayPayloadRequest_v1>(data);
            }
            catch (Exception e)
            {
                throw new Helpers.ApplicationException("Could not delete FC gateway (" + e.Message + "), payload is invalid! " + Appliance.Core.Library.Helpers.Text.TextHelper.GetFirstX(data, 200, "[..]"));
            }

            // No lookup happens first. Both ids go to SetGatewayInactiveIfOnTenant, and the action
            // returns the string OK once that call completes.
            string tenantId = HttpContext.Items["TenantId"]?.ToString();
            // The null-conditional gwc?.Id passes a null id on if ToGatewayCall returns null.
            Library.Models.GatewayCall gwc = desData.ToGatewayCall();
            await _repository.SetGatewayInactiveIfOnTenant(tenantId,gwc?.Id);

            if (_auditHelper.ShouldAudit)
            {
                string apiCallDescription = typeof(ProvisioningController_v1).FullName + "." + nameof(SetGatewaysInactive);
                _auditHelper.AuditSuccess(HttpContext, apiCallDescription, null, "Id:" + desData.Id);
            }

            _logger.JalviviaInformation("Deleted gateway " + desData.Id);
            _logger.JalviviaDebug(data);

            return "OK";
        }
        #endregion


        #region GET STATUS
        [HttpGet("gateways/status")]
        public GatewayPayloadResponseWithStatus_v1 GetGatewayStatus([FromBody] string data)
        {
            GatewayPayloadRequest_v1 desData;
            try
            {
                desData = JsonConvert.DeserializeObject<GatewayPayloadRequest_v1>(data);
            }
            catch (Exception e)
            {
                throw new Helpers.ApplicationException("Could not get FC gateway status (" + e.Message + "), payload is invalid! " + Appliance.Core.Library.Helpers.Text.TextHelper.GetFirstX(data, 200, "[..]"));
            }

            string tenantId = HttpContext.Items["TenantId"]?.ToString();
            // The lookup uses only the id from the converted request; ownership is checked
            // afterwards against the returned record.
            Library.Models.GatewayCall result = _repository.GetGatewaycall(desData.ToGatewayCall().Id);
            // The record's TenantId is converted to a string and compared with the context tenant
            // ignoring case, so an id that differs only in letter case still matches. A missing
            // record and a record owned by another tenant raise the same KeyNotFoundException.
            if (result == null || !string.Equals(Convert.ToString(result.TenantId), tenantId, StringComparison.OrdinalIgnoreCase))
            {
                // The log names the tenant id from the request body, not the context tenant id
                // that was compared above.
                _logger.JalviviaError("Could not get status for gateway with id " + desData.ToGatewayCall().Id + " for tenant with id " + desData.ToGatewayCall().TenantId);
                throw new KeyNotFoundException("Could not get FC gateway status, gateway is not found " + data);
            }

            GatewayPayloadResponseWithStatus_v1 response = new GatewayPayloadResponseWithStatus_v1();
            // The response is filled from the stored record, not from the request payload.
            response.FromGatewayCall(result);

            if (_auditHelper.ShouldAudit)
            {
                string apiCallDescription = typeof(ProvisioningController_v1).FullName + "." + nameof(GetGatewayStatus);
                _auditHelper.AuditSuccess(HttpContext, apiCallDescription, null, "Id:" + desData.Id);
            }

            return response;
        }
        #endregion

        #endregion

    }
}
