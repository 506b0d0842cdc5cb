/*
 * Declares asynchronous client calls in three groups: a token request, provisioning calls, and
 * configuration calls. The provisioning calls cover version info, completed call records,
 * heartbeats and gateways. The configuration calls cover the SIP whitelist, customer SIP domain,
 * devices, tenant info and settings, theme, device certificates and lobby certificates. Every call
 * returns a Task and accepts an optional CancellationToken defaulting to none. Only the gateway
 * calls also accept an optional latitude and longitude pair. IConnectApiClientFactory.Create hands
 * out instances.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;
using DorviLia.Core.Models;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi
{
    /// <summary>
    /// GetToken is the only member that takes a Credentials argument; no other call receives
    /// credentials through its parameters.
    /// </summary>
    public interface IConnectApiClient
    {
        // All

        /// <summary>
        /// Returns the access token to be sent with api calls (token is currently valid for 30 minutes).
        /// Call this method before each call to PAPI or ConfigAPI, and use the returned token)
        /// </summary>
        /// <param name="credentials"></param>
        /// <remarks>POST /token</remarks>
        Task<string> GetToken(Credentials credentials, CancellationToken cancellationToken = default);

        // ProvisioningApi

        // POST /1.0/gateway/CallTesting/api/VersionInfo/GetAll
        Task<List<ApiVersionInfo>?> GetVersioninfoAll(CancellationToken cancellationToken = default);

        /// <summary>
        /// The result type is a nullable list, so awaiting it can give null as well as an empty
        /// list, and callers must handle both. modifiedAtAfter is optional and defaults to null.
        /// </summary>
        Task<List<GatewayCallActivityCdrModel>?> GetCompletedCdrs(
            int limit,
            System.DateTimeOffset? modifiedAtAfter = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Completion carries no data. The only outcomes a caller sees are success, a faulted task,
        /// or cancellation.
        /// </summary>
        Task SendHeartbeat(CancellationToken cancellationToken = default);

        // POST /2.0/sensors/gateway
        Task<GatewayPayloadResponse_v2> CreateGateway_v2(
            GatewayPayloadRequest_v2 payload,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// This has the same parameter list and result type as CreateGateway_v2 and
        /// UpdateGateway_v2, so only the implementation tells these calls apart.
        /// </summary>
        Task<GatewayPayloadResponse_v2> CreateGateway_v2_1(
            GatewayPayloadRequest_v2 payload,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);
        // PUT /2.0/sensors/gateway
        Task<GatewayPayloadResponse_v2> UpdateGateway_v2(
            GatewayPayloadRequest_v2 payload,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);

        // POST /2.0/sensors/gateway/delete
        Task<string> DeleteGateway_v2(
            GatewayPayloadRequest_v2 payload,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);
        // POST /2.0/sensors/gateway/status
        Task<GatewayPayloadResponse_v2> GatewayStatus_v2(
            GatewayPayloadRequest_v2 payload,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);

        // POST /3.0/gateway
        Task<SaveGatewayResponseV3> SaveGatewayV30(
            SaveGatewayRequestV3 payload,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);

        // POST /3.0/gateway/bulk
        Task<List<SaveGatewayBulkResponseV3Item>> BulkSaveGateway30(
            List<SaveGatewayBulkRequestItemV3> payload,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);

        // DELETE /3.0/gateway/{gatewayId}
        Task DeleteGatewayV30(
            string gatewayId,
            (double latitude, double longitude)? endpointLocation = null,
            CancellationToken cancellationToken = default);

        // ConfigApi

        // CallingSipWhitelist

        Task<CallingSipWhitelistSaveResponseV4> ConfigCallingSipWhitelistSave(
            CallingSipWhitelistSaveRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The payload here is required. In contrast, the CustomerSipDomain, TenantInfo,
        /// TenantSettings and Theme getters let their payload default to null.
        /// </summary>
        Task<CallingSipWhitelistGetResponseV4> ConfigCallingSipWhitelistGet(
            CallingSipWhitelistGetRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Delete returns a bare Task, so any failure can only show up as a faulted or cancelled
        /// task.
        /// </summary>
        Task ConfigCallingSipWhitelistDelete(
            CallingSipWhitelistDeleteRequestV4 payload,
            CancellationToken cancellationToken = default);

        // CustomerSipDomain

        Task<CustomerSipDomainGetResponseV4> ConfigCustomerSipDomainGet(
            CustomerSipDomainGetRequestV4? payload = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Save returns a response object, while the matching delete below returns nothing.
        /// </summary>
        Task<CustomerSipDomainSaveResponseV4> ConfigCustomerSipDomainSave(
            CustomerSipDomainSaveRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Like the whitelist delete, this gives back no body and takes a payload that is not
        /// nullable.
        /// </summary>
        Task ConfigCustomerSipDomainDelete(
            CustomerSipDomainDeleteRequestV4 payload,
            CancellationToken cancellationToken = default);

        // Devices

        Task<int> ConfigConnectDevicesSave(
            ConnectDevicesSaveRequestV4 payload,
            CancellationToken cancellationToken = default);

        // TenantInfo

        Task<TenantInfoGetResponseV4> ConfigTenantInfoGet(
            TenantInfoGetRequestV4? payload = null,
            CancellationToken cancellationToken = default);

        // TenantSettings

        Task<TenantSettingGetResponseV4> ConfigTenantSettingGet(
            TenantSettingGetRequestV4? payload = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike ConfigTenantSettingGet, delete and save both require a payload.
        /// </summary>
        Task ConfigTenantSettingDelete(
            TenantSettingDeleteRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Save returns a TenantSettingSaveResponseV4, whereas delete yields only completion.
        /// </summary>
        Task<TenantSettingSaveResponseV4> ConfigTenantSettingSave(
            TenantSettingSaveRequestV4 payload,
            CancellationToken cancellationToken = default);

        // Theme

        Task<ThemeGetResponseV4> ConfigThemeGet(
            ThemeGetRequestV4? payload = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Theme delete returns a bare Task, as the other delete calls do.
        /// </summary>
        Task ConfigThemeDelete(
            ThemeDeleteRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// ConfigThemeSave is the only save call here that returns a bare Task. The other saves
        /// return a response object or, for devices, an int.
        /// </summary>
        Task ConfigThemeSave(
            ThemeSaveRequestV4 payload,
            CancellationToken cancellationToken = default);

        // DeviceCerts

        Task<ConfigApi.DeviceCerts.V4.DeviceCertSaveResponseV4> DeviceCertSave(
            ConfigApi.DeviceCerts.V4.DeviceCertSaveRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// ConfigApi.DeviceCerts.V4 is written out because there is no using for it. The name
        /// resolves through the enclosing Connect namespace.
        /// </summary>
        Task<ConfigApi.DeviceCerts.V4.DeviceCertGetResponseV4> DeviceCertGet(
            ConfigApi.DeviceCerts.V4.DeviceCertGetRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// GetAll takes only a cancellation token, so there is no filter to pass.
        /// </summary>
        Task<ConfigApi.DeviceCerts.V4.DeviceCertGetAllResponseV4> DeviceCertGetAll(
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Delete gives no result beyond completion.
        /// </summary>
        Task DeviceCertDelete(
            ConfigApi.DeviceCerts.V4.DeviceCertDeleteRequestV4 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Update, like delete, returns a bare Task.
        /// </summary>
        Task DeviceCertUpdate(
            ConfigApi.DeviceCerts.V4.DeviceCertUpdateRequestV4 payload,
            CancellationToken cancellationToken = default);

        // LobbyCerts

        Task<ConfigApi.LobbyCerts.V1.LobbyCertSaveResponseV1> LobbyCertSave(
            ConfigApi.LobbyCerts.V1.LobbyCertSaveRequestV1 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Lobby certificate types come from a V1 namespace, whereas device certificate types come
        /// from V4.
        /// </summary>
        Task<ConfigApi.LobbyCerts.V1.LobbyCertGetResponseV1> LobbyCertGet(
            ConfigApi.LobbyCerts.V1.LobbyCertGetRequestV1 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// As with devices, GetAll takes no payload.
        /// </summary>
        Task<ConfigApi.LobbyCerts.V1.LobbyCertGetAllResponseV1> LobbyCertGetAll(
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Delete returns no body.
        /// </summary>
        Task LobbyCertDelete(
            ConfigApi.LobbyCerts.V1.LobbyCertDeleteRequestV1 payload,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Update returns a bare Task, matching DeviceCertUpdate.
        /// </summary>
        Task LobbyCertUpdate(
            ConfigApi.LobbyCerts.V1.LobbyCertUpdateRequestV1 payload,
            CancellationToken cancellationToken = default);
    }
}
