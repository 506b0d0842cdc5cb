/*
 * Creates and updates gateway call records, deriving their SIP dial URIs before saving them
 * through ISynergyConnectRepository. Creation reads SIP_DOMAIN from the cloud properties file,
 * builds an endpoint URI from a domain prefix chosen by ConnectUriHelper plus the tenant's compact
 * id, and a common URI from the meeting id and type; the two public create methods differ only in
 * the identifier used for the prefix lookup. Update loads the stored call, keeps its identity,
 * URIs, creation time, tenant and active flag, takes the meeting fields from the request, and
 * rebuilds only the common URI when the meeting id or type changed. A missing SIP_DOMAIN is logged
 * and raised as an ApplicationException with a generic message.
 */
using Microsoft.Extensions.Logging;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;
using DorviLia.FC.ProvisioningAPI.Helpers;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Threading.Tasks;
using ApplicationException = System.ApplicationException;

namespace DorviLia.FC.ProvisioningAPI.Bridges
{
    public class GatewayCallsBridge : IGatewayCallsBridge
    {
        private ISynergyConnectRepository _dbRepo;
        private ConnectUriHelper _connectUriHelper;
        private ILogger<GatewayCallsBridge> _logger;

        public GatewayCallsBridge(ISynergyConnectRepository dbRepo, ConnectUriHelper connectUriHelper, ILogger<GatewayCallsBridge> logger)
        {
            _dbRepo = dbRepo;
            _connectUriHelper = connectUriHelper;
            _logger = logger;
        }

        public async Task<GatewayCall> Update_gateway(GatewayCall gtwCall)
        {
            // Lookup is by Id alone; the request's TenantId is used only in the warning.
            var gatewayCall = _dbRepo.GetGatewaycall(gtwCall.Id);

            if (gatewayCall is null)
            {
                _logger.JalviviaWarning( $"Could not update gateway with id {gtwCall.Id} for tenant with id {gtwCall.TenantId}");
                throw new KeyNotFoundException("Could not update the gateway, the gateway is not found!");
            }
            // The merged record, not the request, is saved, so fields outside the allowed set
            // cannot be changed by the caller.
            gatewayCall = await _dbRepo.SaveGatewayCall(GatewayCallDataAllowedToUpdate(gatewayCall, gtwCall));

            return gatewayCall;
        }

        /// <summary>
        /// Builds a new object rather than editing either input. Example: changing only
        /// MeetingPassword keeps the stored CommonDialUri; changing MeetingId regenerates it from
        /// the new id.
        /// </summary>
        private GatewayCall GatewayCallDataAllowedToUpdate(GatewayCall existingGatewayCall, GatewayCall newUpdatedGatewayCall)
        {
            var dataAllowedToUpdate = new GatewayCall
            {
                Id = existingGatewayCall.Id,
                CommonDialUri = existingGatewayCall.CommonDialUri,
                EndpointDialUri = existingGatewayCall.EndpointDialUri,
                CreatedAt_utc = existingGatewayCall.CreatedAt_utc,
                TenantId = existingGatewayCall.TenantId,
                GatewayCallIsActive = existingGatewayCall.GatewayCallIsActive,
                MeetingTypeIdentifier = newUpdatedGatewayCall.MeetingTypeIdentifier,
                MeetingUrl = newUpdatedGatewayCall.MeetingUrl,
                MeetingId = newUpdatedGatewayCall.MeetingId,
                MeetingPassword = newUpdatedGatewayCall.MeetingPassword,
                PlannedEndAt_utc = newUpdatedGatewayCall.PlannedEndAt_utc,
                PlannedStartAt_utc = newUpdatedGatewayCall.PlannedStartAt_utc,
                IsExternalOrganizer = newUpdatedGatewayCall.IsExternalOrganizer
            };

            // EndpointDialUri is never regenerated here, even when the meeting type changes.
            if (existingGatewayCall.MeetingId != newUpdatedGatewayCall.MeetingId ||
                existingGatewayCall.MeetingTypeIdentifier != newUpdatedGatewayCall.MeetingTypeIdentifier)
            {
                var cloudproperties = CloudpropertiesFilehandler.GetReadonlyfilehandler_andReadfileNow();

                // Checked only when a new common URI is needed; an update that leaves meeting id
                // and type unchanged needs no domain.
                if (string.IsNullOrEmpty(cloudproperties.SIP_DOMAIN))
                {
                    _logger.JalviviaError("Missing SipDomain in cloud environments file");

                    throw new ApplicationException("Internal server error");
                }

                dataAllowedToUpdate.CommonDialUri = RandomUriHelper.CreateCommonDialUri(
                    newUpdatedGatewayCall.MeetingId,
                    newUpdatedGatewayCall.MeetingTypeIdentifier,
                    cloudproperties.SIP_DOMAIN,
                    _logger);
            }
            return dataAllowedToUpdate;
        }

        /// <summary>
        /// The compact tenant id is passed to unique URI generation together with the prefix for
        /// the meeting type.
        /// </summary>
        private string GenerateEndpointSipUri(string domain, string compactTenantid, string meetingtypeIdentifier)
        {
            var sipUriDomainPrefix = _connectUriHelper.GetDomainPrefix(meetingtypeIdentifier);
            return RandomUriHelper.GenerateUniqueUri(sipUriDomainPrefix, domain, compactTenantid, _logger);
        }

        /// <summary>
        /// The domain prefix is looked up with an empty identifier instead of the meeting type.
        /// </summary>
        public async Task<GatewayCall> CreateAndSaveNewGatewaycallVeldelorStyle(GatewayCall gatewayCall)
        {
            var gatewaycallResultToSend = await CreateAndSaveNewGatewaycallInternal(gatewayCall, useOldVeldelorDomainprefix: true);
            return gatewaycallResultToSend;
        }

        public async Task<GatewayCall> CreateAndSaveNewGatewaycallMeetingtypeStyle(GatewayCall gatewayCall)
        {
            var gatewaycallResultToSend = await CreateAndSaveNewGatewaycallInternal(gatewayCall);
            return gatewaycallResultToSend;
        }

        private async Task<GatewayCall> CreateAndSaveNewGatewaycallInternal(GatewayCall gatewayCall, bool useOldVeldelorDomainprefix = false)
        {
            // Resolved first so it can be passed to endpoint URI generation.
            var compactTenantid = await _dbRepo.GetServiceProviderCompactTenantId(gatewayCall.TenantId);

            var cloudproperties = CloudpropertiesFilehandler.GetReadonlyfilehandler_andReadfileNow();
            // A missing properties object and a blank domain end in the same error.
            var domain = cloudproperties?.SIP_DOMAIN;

            if (string.IsNullOrEmpty(domain))
            {
                _logger.JalviviaError("Missing SipDomain in cloud environments file");

                throw new ApplicationException("Internal server error");
            }

            // Veldelor style looks up the domain prefix for an empty identifier. The common URI
            // below still uses the real meeting type.
            string idToUse = useOldVeldelorDomainprefix ? string.Empty : gatewayCall.MeetingTypeIdentifier;
            var endpointSipUri = GenerateEndpointSipUri(domain: domain, compactTenantid: compactTenantid, meetingtypeIdentifier: idToUse);

            // The caller's object is modified in place and then saved, so it carries the generated
            // URIs even if saving fails.
            gatewayCall.EndpointDialUri = endpointSipUri;

            gatewayCall.CommonDialUri = RandomUriHelper.CreateCommonDialUri(
                    gatewayCall.MeetingId,
                    gatewayCall.MeetingTypeIdentifier,
                    domain,
                    _logger);

            try
            {
                var added = await _dbRepo.SaveGatewayCall(gatewayCall);
                return added;
            }
            catch (Exception e)
            {
                // Logs tenant and endpoint URI, then rethrows with the original stack.
                _logger.JalviviaError($"Failed to save gateway call for tenant '{gatewayCall.TenantId}' with EndpointDialUri '{gatewayCall.EndpointDialUri}'. {e.Message}");
                throw;
            }
        }
    }
}
