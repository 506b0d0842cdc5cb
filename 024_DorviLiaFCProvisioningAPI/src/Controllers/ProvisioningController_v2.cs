/*
 * Handles versioned gateway provisioning requests: create (API 2.0 and 2.1), update, soft delete
 * and status lookup. Each action first validates the request body against a named FluentValidation
 * rule set that throws on failure. It then converts the body with ToGatewayCall and passes it to
 * the gateway bridge (create and update) or the repository (delete and status). Finally it writes
 * an audit entry when the audit helper asks for one and returns a response model. Create and
 * update first run GenerateNewUrlIfShould, which may fill in a missing meeting URL on the request;
 * when it does, CommonDialUri is blanked in the returned gateway. Delete and status read the
 * caller's tenant from HttpContext.Items["TenantId"].
 */
using System;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.ProvisioningAPI.Bridges;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.Models;
using DorviLia.FC.Library;
using DorviLia.FC.ProvisioningAPI.Helpers;


namespace DorviLia.FC.ProvisioningAPI.Controllers
{
    /// <summary>
    /// Every action is routed under api/provisioning and runs behind the AuthorizeTenantIdAttribute
    /// service filter; the two actions on gateways/new share a route and are told apart only by
    /// their ApiVersion.
    /// </summary>
    [Produces("application/json")]
    [Route("api/provisioning")]
    [ApiController]
    [ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
    public class ProvisioningController_v2 : ControllerBase
    {
        
        /// <summary>
        /// Delete and status use the repository directly, while create and update go through the
        /// bridge.
        /// </summary>
        private readonly ISynergyConnectRepository _connectrepository;
        private readonly IGatewayCallsBridge _gatewaycallsbridge;
        private readonly IValidator<GatewayPayloadRequest_v2> _validator;
        private readonly IPapiAuditHelper _auditLogger;
        private ILogger<ProvisioningController_v2> _log;

        public ProvisioningController_v2(ISynergyConnectRepository connectrepository,
            IGatewayCallsBridge gatewayCallsBridge, IValidator<GatewayPayloadRequest_v2>  validator, IPapiAuditHelper auditLogger, ILogger<ProvisioningController_v2> logger)
        {
            _connectrepository = connectrepository;
            _gatewaycallsbridge = gatewayCallsBridge;
            _validator = validator;
            _auditLogger = auditLogger;
            _log = logger;
        }

        /// <summary>
        /// Creates a new gateway
        /// </summary>
        /// <param name="desData">Information of gateway to create</param>
        /// <returns>Information of created gateway</returns>
        [HttpPost("gateways/new")]
        [ApiVersion("2.0")]
        public async Task<GatewayPayloadResponse_v2> NewGateway([FromBody] GatewayPayloadRequest_v2 desData)
        {
            // ThrowOnFailures makes invalid input throw here, before the try block, so validation
            // errors are not caught by the AccessViolationException handler below.
            await _validator.ValidateAsync(desData, options =>
            {
                options.IncludeRuleSets("create");
                options.ThrowOnFailures();
            });
            
            try
            {
                // Must run before ToGatewayCall, because it rewrites desData.MeetingURL and the
                // converted gateway call has to carry the generated URL.
                var hasGeneratedMeetingUrl = GenerateNewUrlIfShould(desData);
                // Version 2.0 creates through the bridge's VeldelorStyle method, whereas
                // NewGateway_2_1 uses the MeetingtypeStyle method; everything else in the two
                // actions is the same.
                var newGatewaycall = await _gatewaycallsbridge.CreateAndSaveNewGatewaycallVeldelorStyle(desData.ToGatewayCall());
                
                //We don't really want generated url, we want them to use right API version
                if (hasGeneratedMeetingUrl)
                {
                    // The dial URI is cleared after the bridge call returns, so this line changes
                    // only the object that the response is built from.
                    newGatewaycall.CommonDialUri = null;
                }

                var rv = new GatewayPayloadResponse_v2();
                rv.FromGatewayCall(newGatewaycall);
                
                if (_auditLogger.ShouldAudit)
                {
                    var loggingMethod = typeof(ProvisioningController_v2).FullName + ".NewGateway";
                    // Audits the Id from the request body, not the Id of the created gateway as
                    // the 2.1 action does.
                    _auditLogger.AuditSuccess(HttpContext, loggingMethod, null, "Id:" + desData.Id);
                }

                _log.JalviviaDebug($"Created new gateway {rv.Id} with uri {rv.EndpointDialUri} {rv.CommonDialUri} for tenant {rv.TenantId}");

                return rv;
            }
            catch (AccessViolationException ex)
            {
                _log.JalviviaWarning(ex, ex.Message);
                // The new exception carries only a generic message and no inner exception, so the
                // original details survive only in the warning log entry.
                throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
            }
        }
        
        /// <summary>
        /// Introducing this API just to make MeetingURL required
        /// </summary>
        [HttpPost("gateways/new")]
        [ApiVersion("2.1")]
        public async Task<GatewayPayloadResponse_v2> NewGateway_2_1([FromBody] GatewayPayloadRequest_v2 desData)
        {
            // Uses the same "create" rule set as version 2.0.
            await _validator.ValidateAsync(desData, options =>
            {
                options.IncludeRuleSets("create");
                options.ThrowOnFailures();
            });
            
            try
            {
                var hasGeneratedMeetingUrl = GenerateNewUrlIfShould(desData);
                // The only difference from version 2.0 is this bridge method.
                var newGatewaycall = await _gatewaycallsbridge.CreateAndSaveNewGatewaycallMeetingtypeStyle(desData.ToGatewayCall());

                //We don't really want generated url, we want them to use right API version
                if (hasGeneratedMeetingUrl)
                {
                    newGatewaycall.CommonDialUri = null;
                }
                var rv = new GatewayPayloadResponse_v2();
                rv.FromGatewayCall(newGatewaycall);

                if (_auditLogger.ShouldAudit)
                {
                    var loggingMethod = typeof(ProvisioningController_v2).FullName + ".NewGateway_2_1";
                    // The MeetingURL logged here may be the generated one, because
                    // GenerateNewUrlIfShould has already overwritten it on desData.
                    _auditLogger.AuditSuccess(HttpContext, loggingMethod, null, $"MeetingURL: {desData.MeetingURL}, Id:{rv.Id}, EndpointDialUri: {rv.EndpointDialUri}");
                }
                
                _log.JalviviaDebug($"Created new gateway {rv.Id} with uri {rv.EndpointDialUri} {rv.CommonDialUri} for tenant {rv.TenantId}");
                
                return rv;
            }
            catch (AccessViolationException ex)
            {
                _log.JalviviaWarning(ex, ex.Message);
                throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
            }
        }

        /// <summary>
        /// Updates gateway with new actual Meeting details or changed Meeting details.
        /// Uri may change as a result of updating gateway Meeting details.
        /// </summary>
        /// <param name="desData">Information with updated Meeting details to apply on gateway</param>
        /// <returns>Information of updated gateway</returns>
        [HttpPut("gateways/update")]
        [ApiVersion("2.0")]
        public async Task<GatewayPayloadResponse_v2> UpdateGateway([FromBody] GatewayPayloadRequest_v2 desData)
        {
            await _validator.ValidateAsync(desData, options =>
            {
                options.IncludeRuleSets("update");
                options.ThrowOnFailures();
            });
            
            try
            {
                // Updates can also trigger URL generation when the update body has no meeting URL.
                var hasGeneratedMeetingUrl = GenerateNewUrlIfShould(desData);

                // The gateway returned by the bridge supplies every field of the response,
                // including any changed EndpointDialUri.
                var updatedGatewaycall =
                    await _gatewaycallsbridge.Update_gateway(desData.ToGatewayCall());
                
                if (hasGeneratedMeetingUrl)
                {
                    updatedGatewaycall.CommonDialUri = null;
                }
                
                var rv = new GatewayPayloadResponse_v2();
                rv.FromGatewayCall(updatedGatewaycall);
                
                if (_auditLogger.ShouldAudit)
                {
                    var loggingMethod = typeof(ProvisioningController_v2).FullName + ".UpdateGateway";
                    _auditLogger.AuditSuccess(HttpContext, loggingMethod, null, "Id:" + desData.Id);
                }
                
                _log.JalviviaDebug($"Updated gateway {rv.Id} with uri {rv.EndpointDialUri} {rv.CommonDialUri} for tenant {rv.TenantId}");
                
                return rv;
            }
            catch (AccessViolationException ex)
            {
                _log.JalviviaWarning(ex, ex.Message);
                throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
            }
        }

        /// <summary>
        /// This soft deletes a gateway. But does not remove it from iq systems or remove it immediately from internal systems.
        /// Gateway will be deleted and removed after tenant has been deactivated or time has expired.
        /// </summary>
        /// <param name="desData">Information of gateway to set as inactive</param>
        /// <returns>"OK" if gateway is/has been deleted</returns>
        [HttpDelete("gateways/delete")]
        [ApiVersion("2.0")]
        public async Task<string> SetGatewaysInactive([FromBody] GatewayPayloadRequest_v2 desData)
        {
            await _validator.ValidateAsync(desData, options =>
            {
                options.IncludeRuleSets("delete_or_status");
                options.ThrowOnFailures();
            });
            
            try
            {
                // Null when the item is absent; the null-conditional operator keeps ToString from
                // throwing in that case.
                var xtenantId = HttpContext.Items["TenantId"]?.ToString();

                // Both the tenant id and the gateway id are passed, leaving the tenant scoping of
                // the soft delete to the repository method.
                await _connectrepository.SetGatewayInactiveIfOnTenant(xtenantId, desData.ToGatewayCall().Id);

                if (_auditLogger.ShouldAudit)
                {
                    var loggingMethod = typeof(ProvisioningController_v2).FullName + ".SetGatewaysInactive";
                    _auditLogger.AuditSuccess(HttpContext, loggingMethod, null, "Id:" + desData.Id);
                }

                _log.JalviviaDebug("Deleted gateway " + desData.Id);
                
                // The constant "OK" is returned once the repository call completes without
                // throwing.
                return "OK";
            }
            catch (AccessViolationException ex)
            {
                _log.JalviviaWarning(ex, ex.Message);
                throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
            }
        }
        
        /// <summary>
        /// Get gateway status and some Meeting information
        /// </summary>
        /// <param name="desData">Contains gatewayId and tenantId</param>
        [HttpGet("gateways/status")]
        [ApiVersion("2.0")]
        public async Task<GatewayPayloadResponseWithStatus_v2> GetGatewayStatus( [FromBody] GatewayPayloadRequest_v2 desData)
        {
            await _validator.ValidateAsync(desData, options =>
            {
                options.IncludeRuleSets("delete_or_status");
                options.ThrowOnFailures();
            });

            // This call is synchronous, and unlike the other actions this one has no
            // AccessViolationException handler.
            var gw = _connectrepository.GetGatewaycall(desData.ToGatewayCall().Id);
            if (gw == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException(
                    "Could not get FC gateway status, gateway is not found");
            }

            var xtenantId = HttpContext.Items["TenantId"]?.ToString();
            // The gateway is mapped into a plain response only to read its TenantId for the
            // ownership check that follows.
            var owner = new GatewayPayloadResponse_v2();
            owner.FromGatewayCall(gw);
            // Both tenant ids are compared as strings, ignoring case, so "ABC" and "abc" match. A
            // missing tenant item (null) never matches a non-null TenantId. A gateway owned by
            // another tenant gets the same not-found error as a missing gateway, so callers cannot
            // tell the two cases apart.
            if (!string.Equals(Convert.ToString(owner.TenantId), xtenantId, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Collections.Generic.KeyNotFoundException(
                    "Could not get FC gateway status, gateway is not found");
            }

            var rt = new GatewayPayloadResponseWithStatus_v2();
            // The status response is mapped separately from the same gateway object.
            rt.FromGatewayCall(gw);
            
            if (_auditLogger.ShouldAudit)
            {
                var loggingMethod = typeof(ProvisioningController_v2).FullName + ".GetGatewayStatus";
                _auditLogger.AuditSuccess(HttpContext, loggingMethod, null, "Id:" + desData.Id);
            }
            
            return rt;
        }

        /// <summary>
        /// Returns true only when the URL creator gives back a different string from the one sent.
        /// For example, with MeetingURL null and a URL built from the type, id and password, the
        /// strings differ and the result is true; if the creator returns the caller's URL
        /// unchanged, the result is false. The != comparison on strings compares their values, not
        /// their references.
        /// </summary>
        private bool GenerateNewUrlIfShould(GatewayPayloadRequest_v2 desData)
        {
            var savedUri = desData.MeetingURL;
            
    
            // Overwrites the request's MeetingURL in place, so the calling action and any later
            // ToGatewayCall see the new value.
            desData.MeetingURL = MeetingUrlCreator.CreateUrlBasedOnMeetingTypeOnlyIfUrlIsMissing(desData.MeetingTypeIdentifier, desData.MeetingId, desData.MeetingPassword, desData.MeetingURL);

            var hasGeneratedMeetingUrl = desData.MeetingURL != savedUri;
            return hasGeneratedMeetingUrl;
        }
    }
}
