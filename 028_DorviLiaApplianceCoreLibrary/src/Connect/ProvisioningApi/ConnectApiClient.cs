/*
 * Wraps the provisioning and configuration HTTP API in typed async methods. Most public calls pass
 * a method, a relative path, an x-api-version value and an optional JSON body (made with ToJson)
 * to PapiCommandRawWithRetry. That method picks a credential set, nearest first when a location is
 * given, gets a bearer token and sends the request under one shared Polly wait-and-retry policy.
 * Tokens are cached per CloudId in _papiTokens, and refreshes run one at a time behind a
 * single-permit semaphore. A refresh is skipped while the stored token is younger than the minimum
 * refresh interval. A 401 reply forces a refresh and throws an exception the policy retries, and
 * reply bodies are deserialized with Newtonsoft.Json.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Models;
using System.Net.Http.Headers;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi
{
    /// <summary>
    /// Token cache, refresh semaphore and retry policy are instance state, so every caller using
    /// one instance shares the same cached tokens and the same refresh serialization.
    /// </summary>
    public class ConnectApiClient : IConnectApiClient
    {
        /// <summary>
        /// Name passed to IHttpClientFactory.CreateClient for both API calls and token calls, so
        /// any handlers or base settings for this client must be registered under this same name.
        /// </summary>
        public static readonly string HttpclientName = "ConnectApiClient";

        /// <summary>
        /// Maps a credential set's CloudId to its last fetched bearer token and creation time. It
        /// is written only inside FetchNewTokenAndStoreInTokenCache while the semaphore is held.
        /// </summary>
        private readonly Dictionary<string, TokenInfo> _papiTokens;

        /// <summary>
        /// While a stored token is younger than this interval, FetchNewTokenAndStoreInTokenCache
        /// returns it instead of calling the token service. This stops several concurrent 401
        /// failures from each triggering their own refetch.
        /// </summary>
        private readonly TimeSpan _minimumTimeBetweenTokenRefresh;

        /// <summary>
        /// Created with one permit, so at most one token fetch and cache write runs at a time
        /// across all callers of this instance.
        /// </summary>
        private readonly SemaphoreSlim _callGetTokenWebserviceSemaphore;

        /// <summary>
        /// One policy instance is reused by every request and by the token fetch. It handles
        /// HttpRequestException (except 400 and 401) and UnauthorizedAccessException.
        /// </summary>
        private readonly AsyncRetryPolicy _asyncRetryPolicy;

        /// <summary>
        /// Source of the named HttpClient; a client is created per call rather than held in a
        /// field.
        /// </summary>
        private IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Supplies the list of credential sets that GetConfigForPapiToUse chooses from on every
        /// request.
        /// </summary>
        private ICredentialsManager _provisioningApiCredentialsManager;

        #region Rest Urls

        /// <summary>
        /// Shared by the v1, v2 and v2.1 create calls; only the x-api-version header sent with it
        /// tells them apart.
        /// </summary>
        public const string UrlGatewayCreate = "/api/provisioning/gateways/new";

        private const string UrlGatewayUpdate = "/api/provisioning/gateways/update";

        private const string UrlGatewaySave = "/api/provisioning/gateways/save";

        private const string UrlGatewayBulkSave = "/api/provisioning/gateways/bulksave";

        private const string UrlGatewayStatus = "/api/provisioning/gateways/status";

        /// <summary>
        /// Used by the v1, v2 and v3.0 delete calls with different version headers and body shapes.
        /// </summary>
        private const string UrlGatewayDelete = "/api/provisioning/gateways/delete";

        /// <summary>
        /// Heartbeat is posted with no body, so the request carries no content at all.
        /// </summary>
        private const string UrlHeartbeat = "/api/heartbeat";

        public const string UrlGetVersionInfoRecommended = "/api/versioning/getrecommended";

        /// <summary>
        /// Base path only; GetCompletedCdrs appends the limit and optional modifiedAtAfter query
        /// string itself.
        /// </summary>
        public const string UrlGetCompletedCdrs = "/api/cdr/completed";

        public const string UrlCallingSipWhitelistGet = "/api/connectconfig/callingsipwhitelist/get";

        public const string UrlCallingSipWhitelistDelete = "/api/connectconfig/callingsipwhitelist/delete";

        public const string UrlCallingSipWhitelistSave = "/api/connectconfig/callingsipwhitelist/save";

        public const string UrlCustomerSipDomainGet = "/api/connectconfig/customersipdomain/get";
        public const string UrlCustomerSipDomainDelete = "/api/connectconfig/customersipdomain/delete";

        public const string UrlCustomerSipDomainSave = "/api/connectconfig/customersipdomain/save";

        public const string UrlConnectDevicesSave = "/api/connectconfig/devices/save";

        public const string UrlTenantInfoGet = "/api/connectconfig/tenantinfo/get";

        public const string UrlTenantSettingGet = "/api/connectconfig/tenantsettings/get";

        public const string UrlTenantSettingDelete = "/api/connectconfig/tenantsettings/delete";

        public const string UrlTenantSettingSave = "/api/connectconfig/tenantsettings/save";

        public const string UrlThemeGet = "/api/connectconfig/theme/get";

        public const string UrlThemeDelete = "/api/connectconfig/theme/delete";

        public const string UrlThemeSave = "/api/connectconfig/theme/save";

        public const string UrlDeviceCertsGet = "/api/devicecerts/get";

        public const string UrlDeviceCertsGetAll = "/api/devicecerts/getall";

        public const string UrlDeviceCertsDelete = "/api/devicecerts/delete";

        public const string UrlDeviceCertsSave = "/api/devicecerts/save";

        public const string UrlDeviceCertsUpdate = "/api/devicecerts/update";

        public const string UrlLobbyCertsGet = "/api/lobbycerts/get";

        public const string UrlLobbyCertsGetAll = "/api/lobbycerts/getall";

        public const string UrlLobbyCertsDelete = "/api/lobbycerts/delete";

        public const string UrlLobbyCertsSave = "/api/lobbycerts/save";

        public const string UrlLobbyCertsUpdate = "/api/lobbycerts/update";
        #endregion Rest Urls


        /// <summary>
        /// Any caller may pass overriddenMinimumRefreshToken to shorten or lengthen the refresh
        /// throttle; when it is null the default of five minutes is used. The logger is captured
        /// only by the retry callback.
        /// </summary>
        public ConnectApiClient(IHttpClientFactory httpClientFactory,
            ICredentialsManager provisioningApiCredentialsManager,
            ILogger<ConnectApiClient> logger,
            TimeSpan? overriddenMinimumRefreshToken = null)
        {
            _httpClientFactory = httpClientFactory;
            _provisioningApiCredentialsManager = provisioningApiCredentialsManager;

            _papiTokens = new Dictionary<string, TokenInfo>();

            // For example, with the default of five minutes, a forced refresh three minutes after
            // the last fetch hands back the same token instead of calling the service.
            _minimumTimeBetweenTokenRefresh = overriddenMinimumRefreshToken ?? TimeSpan.FromMinutes(5);

            //Only allow one token refresh and storage operation at a time
            _callGetTokenWebserviceSemaphore = new SemaphoreSlim(1, 1);
            // Five delays mean up to six attempts per request: the first plus five retries waiting
            // 0.25, 0.5, 1.0, 1.5 and 2.5 seconds, about 5.75 seconds of waiting in total. After
            // the last retry the exception reaches the caller.
            _asyncRetryPolicy = Policy
                .Handle<HttpRequestException>(r =>
                {
                    // A network failure thrown by SendAsync usually has a null StatusCode, which
                    // differs from both 400 and 401, so it is retried. A 400 or 401 carried in an
                    // HttpRequestException fails at once.
                    return r.StatusCode != System.Net.HttpStatusCode.BadRequest &&
                          r.StatusCode != System.Net.HttpStatusCode.Unauthorized;
                }) //we retry everything besides 400 and 401 statuses
                .Or<UnauthorizedAccessException>()
                .WaitAndRetryAsync(
                    new List<TimeSpan> {
                                        TimeSpan.FromSeconds(0.25),
                                        TimeSpan.FromSeconds(0.5),
                                        TimeSpan.FromSeconds(1.0),
                                        TimeSpan.FromSeconds(1.5),
                                        TimeSpan.FromSeconds(2.5)
                    },
                onRetry: (ex, delay, attempt, context) =>
                {
                    // Logs each retry at debug level with its delay, attempt number and exception
                    // message; the method name given is the policy field's name.
                    logger.JalviviaDebug($"Will retry in {delay}. Retry attempt {attempt}. Exception: {ex.Message}", methodName: nameof(_asyncRetryPolicy));
                });
        }

        /// <summary>
        /// Calls the token service directly with the given credentials. It neither reads nor
        /// updates _papiTokens, takes no semaphore and applies no refresh throttle.
        /// </summary>
        public async Task<string> GetToken(Credentials credentials, CancellationToken cancellationToken = default)
        {
            return await FetchNewTokenFromConnectWebService(credentials, cancellationToken);
        }

        public async Task SendHeartbeat(CancellationToken cancellationToken = default)
        {
            // The version value "1.0" is sent as the header; the reply is deserialized as a string
            // and discarded.
            await PapiCommandWithRetry<string>(System.Net.Http.HttpMethod.Post, UrlHeartbeat, "1.0", default, cancellationToken);
        }

        #region GatewayVersioning
        public async Task<List<ApiVersionInfo>> GetVersioninfoAll(CancellationToken cancellationToken = default)
        {
            // GET with no body; the response JSON is deserialized into the list of version
            // entries.
            return await PapiCommandWithRetry<List<ApiVersionInfo>>(System.Net.Http.HttpMethod.Get, UrlGetVersionInfoRecommended, "1.0", default, cancellationToken);
        }
        #endregion GatewayVersioning

        #region GatewayCallActivityCdr
        public async Task<List<GatewayCallActivityCdrModel>?> GetCompletedCdrs(int limit, DateTimeOffset? modifiedAtAfter = null, CancellationToken cancellationToken = default)
        {
            // The limit goes into the query as an integer with no range check here.
            var relativePath = $"{UrlGetCompletedCdrs}?limit={limit}";
            if (modifiedAtAfter.HasValue)
            {
                // The "O" round-trip format keeps the offset and fractional seconds.
                // EscapeDataString encodes the ':' and '+' characters in it so they survive the
                // query string.
                relativePath += $"&modifiedAtAfter={Uri.EscapeDataString(modifiedAtAfter.Value.ToString("O"))}";
            }

            return await PapiCommandWithRetry<List<GatewayCallActivityCdrModel>?>(
                System.Net.Http.HttpMethod.Get,
                relativePath,
                "4.0",
                default,
                cancellationToken);
        }
        #endregion GatewayCallActivityCdr

        #region GatewayHapi_v1
        public async Task<GatewayPayloadResponse_v1> CreateGateway_v1(GatewayPayloadRequest_v1 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            // An empty version string makes PapiCommandRawWithRetry leave out the x-api-version
            // header, so the v1 calls reach the service without any version header.
            return await PapiCommandWithRetry<GatewayPayloadResponse_v1>(System.Net.Http.HttpMethod.Post, UrlGatewayCreate, "", payload.ToJson(), cancellationToken, endpointLocation);
        }

        public async Task<GatewayPayloadResponse_v1> UpdateGateway_v1(GatewayPayloadRequest_v1 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<GatewayPayloadResponse_v1>(System.Net.Http.HttpMethod.Put, UrlGatewayUpdate, "", payload.ToJson(), cancellationToken, endpointLocation);
        }

        public async Task<GatewayPayloadResponse_v1> GatewayStatus_v1(GatewayPayloadRequest_v1 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            // A GET that still carries the serialized payload as a JSON body, because
            // PapiCommandRawWithRetry attaches content whenever the payload is non-empty, whatever
            // the method.
            return await PapiCommandWithRetry<GatewayPayloadResponse_v1>(System.Net.Http.HttpMethod.Get, UrlGatewayStatus, "", payload.ToJson(), cancellationToken, endpointLocation);
        }
        #endregion GatewayHapi_v1

        #region GatewayHapi_v3p0
        public async Task<SaveGatewayResponseV3> SaveGatewayV30(SaveGatewayRequestV3 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<SaveGatewayResponseV3>(System.Net.Http.HttpMethod.Post,
                                                                     UrlGatewaySave,
                                                                     "3.0",
                                                                     payload.ToJson(),
                                                                     cancellationToken,
                                                                     endpointLocation);
        }

        public async Task<List<SaveGatewayBulkResponseV3Item>> BulkSaveGateway30(List<SaveGatewayBulkRequestItemV3> payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            // Sends the whole list as one JSON array in one request; the reply is a list of
            // per-item results.
            return await PapiCommandWithRetry<List<SaveGatewayBulkResponseV3Item>>(System.Net.Http.HttpMethod.Post,
                                                                                   relativePath: UrlGatewayBulkSave,
                                                                                   "3.0",
                                                                                   payload.ToJson(),
                                                                                   cancellationToken,
                                                                                   endpointLocation);
        }

        public async Task DeleteGatewayV30(string gatewayId, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            // The body is the gateway id passed through ToJson rather than a request object, and
            // the reply body is read as a string but not returned.
            await PapiCommandWithRetry<string>(System.Net.Http.HttpMethod.Delete, UrlGatewayDelete, "3.0", gatewayId.ToJson(), cancellationToken, endpointLocation);
        }
        #endregion GatewayHapi_v3p0

        #region GatewayHapi_v1
        public async Task<string> DeleteGateway_v1(GatewayPayloadRequest_v1 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            // Same delete path as v3.0, but with no version header and the full v1 payload as
            // body; the reply is returned as a deserialized string.
            return await PapiCommandWithRetry<string>(System.Net.Http.HttpMethod.Delete, UrlGatewayDelete, "", payload.ToJson(), cancellationToken, endpointLocation);
        }
        #endregion GatewayHapi_v1

        #region GatewayHapi_v2
        public async Task<GatewayPayloadResponse_v2> CreateGateway_v2(GatewayPayloadRequest_v2 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<GatewayPayloadResponse_v2>(System.Net.Http.HttpMethod.Post, UrlGatewayCreate, "2.0", payload.ToJson(), cancellationToken, endpointLocation);
        }

        public async Task<GatewayPayloadResponse_v2> CreateGateway_v2_1(GatewayPayloadRequest_v2 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            // Differs from CreateGateway_v2 only in sending version "2.1" in the header.
            return await PapiCommandWithRetry<GatewayPayloadResponse_v2>(System.Net.Http.HttpMethod.Post, UrlGatewayCreate, "2.1", payload.ToJson(), cancellationToken, endpointLocation);
        }

        public async Task<GatewayPayloadResponse_v2> UpdateGateway_v2(GatewayPayloadRequest_v2 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<GatewayPayloadResponse_v2>(HttpMethod.Put, UrlGatewayUpdate, "2.0", payload.ToJson(), cancellationToken, endpointLocation);
        }

        public async Task<GatewayPayloadResponse_v2> GatewayStatus_v2(GatewayPayloadRequest_v2 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<GatewayPayloadResponse_v2>(System.Net.Http.HttpMethod.Get, UrlGatewayStatus, "2.0", payload.ToJson(), cancellationToken, endpointLocation);
        }

        public async Task<string> DeleteGateway_v2(GatewayPayloadRequest_v2 payload, (double latitude, double longitude)? endpointLocation = null, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<string>(System.Net.Http.HttpMethod.Delete, UrlGatewayDelete, "2.0", payload.ToJson(), cancellationToken, endpointLocation);
        }
        #endregion GatewayHapi_v2

        #region ConfigApiCallingSipWhitelist_v4
        public async Task<CallingSipWhitelistGetResponseV4> ConfigCallingSipWhitelistGet(
            CallingSipWhitelistGetRequestV4 payload, CancellationToken cancellationToken = default)
        {
            // A GET with a JSON body, as with the other config "get" calls; all ConfigApi calls in
            // this block send version "4.0".
            return await PapiCommandWithRetry<CallingSipWhitelistGetResponseV4>(System.Net.Http.HttpMethod.Get,
                                        UrlCallingSipWhitelistGet,
                                        "4.0",
                                        payload.ToJson(),
                                        cancellationToken);
        }

        public async Task ConfigCallingSipWhitelistDelete(
            CallingSipWhitelistDeleteRequestV4 payload, CancellationToken cancellationToken = default)
        {
            // Uses the overload without a type argument, so the reply body is read but never
            // deserialized.
            await PapiCommandWithRetry(
                HttpMethod.Delete,
                UrlCallingSipWhitelistDelete,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task<CallingSipWhitelistSaveResponseV4> ConfigCallingSipWhitelistSave(
            CallingSipWhitelistSaveRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<CallingSipWhitelistSaveResponseV4>(
                HttpMethod.Post,
                UrlCallingSipWhitelistSave,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiCallingSipWhitelist_v4

        #region ConfigApiCustomerSipDomain_v4
        public async Task<CustomerSipDomainGetResponseV4> ConfigCustomerSipDomainGet(
            CustomerSipDomainGetRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<CustomerSipDomainGetResponseV4>(
                HttpMethod.Get,
                UrlCustomerSipDomainGet,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task ConfigCustomerSipDomainDelete(
            CustomerSipDomainDeleteRequestV4 payload, CancellationToken cancellationToken = default)
        {
            await PapiCommandWithRetry(
                HttpMethod.Delete,
                UrlCustomerSipDomainDelete,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task<CustomerSipDomainSaveResponseV4> ConfigCustomerSipDomainSave(
            CustomerSipDomainSaveRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<CustomerSipDomainSaveResponseV4>(
                HttpMethod.Post,
                UrlCustomerSipDomainSave,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiCustomerSipDomain_v4

        #region ConfigApiConnectDevices_v4
        public async Task<int> ConfigConnectDevicesSave(
            ConnectDevicesSaveRequestV4 payload, CancellationToken cancellationToken = default)
        {
            // The reply body is deserialized straight into an int, so the service must answer with
            // a bare JSON number.
            return await PapiCommandWithRetry<int>(
                HttpMethod.Post,
                UrlConnectDevicesSave,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiConnectDevices_v4

        #region ConfigApiTenantInfo_v4
        public async Task<TenantInfoGetResponseV4> ConfigTenantInfoGet(
            TenantInfoGetRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<TenantInfoGetResponseV4>(
                System.Net.Http.HttpMethod.Get,
                UrlTenantInfoGet,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiTenantInfo_v4

        #region ConfigApiTenantSettings_v4
        public async Task<TenantSettingGetResponseV4> ConfigTenantSettingGet(
                    TenantSettingGetRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<TenantSettingGetResponseV4>(
                System.Net.Http.HttpMethod.Get,
                UrlTenantSettingGet,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task ConfigTenantSettingDelete(TenantSettingDeleteRequestV4 payload, CancellationToken cancellationToken = default)
        {
            await PapiCommandWithRetry(
                HttpMethod.Delete,
                UrlTenantSettingDelete,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task<TenantSettingSaveResponseV4> ConfigTenantSettingSave(TenantSettingSaveRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<TenantSettingSaveResponseV4>(
                HttpMethod.Post,
                UrlTenantSettingSave,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiTenantSettings_v4

        #region ConfigApiTheme_v4
        public async Task<ThemeGetResponseV4> ConfigThemeGet(
            ThemeGetRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<ThemeGetResponseV4>(
                HttpMethod.Get,
                UrlThemeGet,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task ConfigThemeDelete(
            ThemeDeleteRequestV4 payload, CancellationToken cancellationToken = default)
        {
            await PapiCommandWithRetry(
                HttpMethod.Delete,
                UrlThemeDelete,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task ConfigThemeSave(
            ThemeSaveRequestV4 payload, CancellationToken cancellationToken = default)
        {
            // Unlike the other save calls, the theme save returns no result; any reply body is
            // ignored.
            await PapiCommandWithRetry(
                HttpMethod.Post,
                UrlThemeSave,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiTheme_v4

        #region ConfigApiDeviceCerts_v4
        public async Task<DeviceCertSaveResponseV4> DeviceCertSave(
            DeviceCertSaveRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<DeviceCertSaveResponseV4>(
                HttpMethod.Post,
                UrlDeviceCertsSave,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task<DeviceCertGetResponseV4> DeviceCertGet(
            DeviceCertGetRequestV4 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<DeviceCertGetResponseV4>(
                HttpMethod.Get,
                UrlDeviceCertsGet,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task<DeviceCertGetAllResponseV4> DeviceCertGetAll(CancellationToken cancellationToken = default)
        {
            // Sends no body, since default for the payload string is null, so only the path and
            // version header select what is returned.
            return await PapiCommandWithRetry<DeviceCertGetAllResponseV4>(
                HttpMethod.Get,
                UrlDeviceCertsGetAll,
                "4.0",
                default,
                cancellationToken);
        }

        public async Task DeviceCertDelete(
            DeviceCertDeleteRequestV4 payload, CancellationToken cancellationToken = default)
        {
            await PapiCommandWithRetry(
                HttpMethod.Delete,
                UrlDeviceCertsDelete,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task DeviceCertUpdate(
            DeviceCertUpdateRequestV4 payload, CancellationToken cancellationToken = default)
        {
            await PapiCommandWithRetry(
                HttpMethod.Put,
                UrlDeviceCertsUpdate,
                "4.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiDeviceCerts_v4

        #region ConfigApiLobbyCerts_v1
        public async Task<LobbyCertSaveResponseV1> LobbyCertSave(
            LobbyCertSaveRequestV1 payload, CancellationToken cancellationToken = default)
        {
            // Lobby certificate calls use version "1.0", while the device certificate calls above
            // use "4.0".
            return await PapiCommandWithRetry<LobbyCertSaveResponseV1>(
                HttpMethod.Post,
                UrlLobbyCertsSave,
                "1.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task<LobbyCertGetResponseV1> LobbyCertGet(
            LobbyCertGetRequestV1 payload, CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<LobbyCertGetResponseV1>(
                HttpMethod.Get,
                UrlLobbyCertsGet,
                "1.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task<LobbyCertGetAllResponseV1> LobbyCertGetAll(CancellationToken cancellationToken = default)
        {
            return await PapiCommandWithRetry<LobbyCertGetAllResponseV1>(
                HttpMethod.Get,
                UrlLobbyCertsGetAll,
                "1.0",
                default,
                cancellationToken);
        }

        public async Task LobbyCertDelete(
            LobbyCertDeleteRequestV1 payload, CancellationToken cancellationToken = default)
        {
            await PapiCommandWithRetry(
                HttpMethod.Delete,
                UrlLobbyCertsDelete,
                "1.0",
                payload.ToJson(),
                cancellationToken);
        }

        public async Task LobbyCertUpdate(
            LobbyCertUpdateRequestV1 payload, CancellationToken cancellationToken = default)
        {
            await PapiCommandWithRetry(
                HttpMethod.Put,
                UrlLobbyCertsUpdate,
                "1.0",
                payload.ToJson(),
                cancellationToken);
        }
        #endregion ConfigApiLobbyCerts_v1

        /// <summary>
        /// The method that all PAPI API calls use
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="method"></param>
        /// <param name="relativePath">start with a slash</param>
        /// <param name="payload"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<T> PapiCommandWithRetry<T>(
            System.Net.Http.HttpMethod method,
            string relativePath,
            string xApiVersion,
            string? payload,
            CancellationToken cancellationToken,
            (double latitude, double longitude)? endpointLocation = null)
        {
            // All transport, token and retry work happens in the raw method; only deserialization
            // of the returned body is added here.
            var responseString = await PapiCommandRawWithRetry(method, relativePath, xApiVersion, payload, cancellationToken, endpointLocation);

            // Deserializes the whole reply body into T. Which JSON shape is expected is set by the
            // type argument each public method passes.
            return JsonConvert.DeserializeObject<T>(responseString);
        }

        /// <summary>
        /// The method that returns Task (no return) for PAPI API calls that simply return Task
        /// </summary>
        /// <param name="method"></param>
        /// <param name="relativePath">start with a slash</param>
        /// <param name="xApiVersion"></param>
        /// <param name="payload"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="endpointLocation"></param>
        /// <returns></returns>
        private async Task PapiCommandWithRetry(
                           System.Net.Http.HttpMethod method,
                           string relativePath,
                           string xApiVersion,
                           string? payload,
                           CancellationToken cancellationToken,
                           (double latitude, double longitude)? endpointLocation = null)
        {
            // Returns once the raw call completes; the body string it returns is dropped.
            await PapiCommandRawWithRetry(method, relativePath, xApiVersion, payload, cancellationToken, endpointLocation);
        }

        /// <summary>
        /// The core method that all able PAPI API calls use to send a HTTP command
        /// </summary>
        /// <param name="method"></param>
        /// <param name="relativePath">start with a slash</param>
        /// <param name="xApiVersion">e.g. 1.0,2.0,2.1,3.0,4.0</param>
        /// <param name="payload"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="endpointLocation"></param>
        /// <returns></returns>
        private async Task<string> PapiCommandRawWithRetry(
            System.Net.Http.HttpMethod method,
            string relativePath,
            string xApiVersion,
            string? payload,
            CancellationToken cancellationToken = default,
            (double latitude, double longitude)? endpointLocation = null)
        {
            // Credentials are chosen again on every call, so each request may go to a different
            // endpoint depending on the location passed.
            var papiInfo = GetConfigForPapiToUse(endpointLocation);

            // Returns the cached token for this CloudId when it is still within its reuse window;
            // otherwise it fetches a new one under the semaphore.
            var tokenResult = await GetPapiTokenInfo(papiInfo, cancellationToken);

            // The full URL is built once, outside the retry delegate, so every attempt targets the
            // same endpoint.
            var fullWebserviceUrl = GetUrl(papiInfo.PapiUrl, relativePath);

            // Named client from the factory; it is not disposed here.
            var client = _httpClientFactory.CreateClient(HttpclientName);

            using HttpResponseMessage response = await _asyncRetryPolicy.ExecuteAsync(async _ =>
            {
                // A new HttpRequestMessage is built on every attempt, because a request message
                // cannot be sent twice.
                var request = new HttpRequestMessage(method, fullWebserviceUrl);
                // The header uses tokenResult captured before the retry loop began.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.Token);
                // A null or empty payload sends no content at all rather than an empty JSON body.
                if (!string.IsNullOrEmpty(payload))
                {
                    request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                }

                // An empty version string, as used by the v1 gateway calls, leaves out the header.
                if (!string.IsNullOrEmpty(xApiVersion))
                {
                    request.Headers.Add("x-api-version", xApiVersion);
                }

                // Network failures surface here as exceptions that the policy filter above
                // evaluates.
                var attemptResponse = await client.SendAsync(request, cancellationToken);

                // A 401 does not throw an HttpRequestException on its own, so it is handled here
                // before the general status check.
                if (attemptResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    //if we got  Unauthorized status, force new token to be fetched
                    var currentTokenWhenErrorHappened = tokenResult.Token;

                    // Goes through the semaphore and the refresh throttle. If the cached token is
                    // younger than _minimumTimeBetweenTokenRefresh, the same token comes back
                    // unchanged.
                    var newTokenResult = await FetchNewTokenAndStoreInTokenCache(papiInfo, cancellationToken);

                    // Throws only when the refresh really produced a different token. When the
                    // token is unchanged (for example a second 401 within five minutes of a
                    // fetch), control falls through to the non-success branch below instead.
                    if (newTokenResult.Token != currentTokenWhenErrorHappened)
                    {
                        // UnauthorizedAccessException is one of the exception types the policy
                        // handles, so this attempt is repeated after the next backoff delay.
                        throw new UnauthorizedAccessException($"Failed with '{attemptResponse.StatusCode} ({(int)attemptResponse.StatusCode})' when calling '{fullWebserviceUrl}'. Token has now been force renewed for future calls.");
                    }
                }

                // Covers any non-2xx status, including a 401 whose refresh returned the same
                // token.
                if (!attemptResponse.IsSuccessStatusCode)
                {
                    // Reads the error body before passing it on, so the status and the server's
                    // message can be handed over together.
                    var rawResponse = await attemptResponse.Content.ReadAsStringAsync(cancellationToken);
                    // If this helper returns without throwing, the failed response is returned
                    // from the delegate as if it were a result, and its body becomes the method's
                    // return value.
                    ConnectApiClientHelper.RaiseExceptionWithDetailedInformation(attemptResponse.StatusCode, rawResponse);
                }

                // Returning the response, rather than throwing, ends the retry loop.
                return attemptResponse;
            }, cancellationToken);

            // The body is read after the retry loop and before the using declaration disposes the
            // response.
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        /// <summary>
        /// Chooses which credential set, and so which service URL and token, a request uses.
        /// </summary>
        private Credentials GetConfigForPapiToUse((double latitude, double longitude)? endpointLocation)
        {
            // The list comes from the credentials manager on every call.
            var allPapiCredentials = _provisioningApiCredentialsManager.GetAllPapiCredentials();

            // Sort the legations by disntace to the location
            if (endpointLocation != null)
            {
                // List.Sort works in place, so the list returned by the manager is reordered by
                // distance from the given point, nearest first under CredentialsDistanceComparer.
                allPapiCredentials.Sort(new CredentialsDistanceComparer(endpointLocation.Value.latitude, endpointLocation.Value.longitude));
            }

            // Without a location this is simply the manager's first entry. First throws
            // InvalidOperationException when the manager returns an empty list.
            return allPapiCredentials.First();
        }

        private async Task<TokenInfo> GetPapiTokenInfo(Credentials papiConfig, CancellationToken cancellationToken = default)
        {
            // This check and read run without taking the semaphore.
            if (_papiTokens.ContainsKey(papiConfig.CloudId))
            {
                // The cache cut-off is three days after the token's creation time. Creation times
                // are stored with DateTime.UtcNow, so they compare directly with UtcNow below.
                var sixHoursAgo = _papiTokens[papiConfig.CloudId].TokenCreatedat.AddDays(3);
                // For example, a token created two days ago is reused, while one created four days
                // ago leads to a fetch.
                if (DateTime.UtcNow < sixHoursAgo)
                {
                    //use the cached one
                    return _papiTokens[papiConfig.CloudId];
                }
            }

            //Go and fetch a new token
            return await FetchNewTokenAndStoreInTokenCache(papiConfig, cancellationToken);
        }

        /// <summary>
        /// Fetches and stores a token for one credential set, and is the only writer of
        /// _papiTokens. It is called both for cache misses and for forced refreshes after a 401.
        /// </summary>
        private async Task<TokenInfo> FetchNewTokenAndStoreInTokenCache(Credentials papiConfig, CancellationToken cancellationToken = default)
        {
            // WaitAsync sits before the try, so a cancelled wait throws without reaching the
            // finally and never releases a permit it did not get.
            await _callGetTokenWebserviceSemaphore.WaitAsync(cancellationToken);

            try
            {
                //Don't do token fetch if a another thread just did it

                if (_papiTokens.TryGetValue(papiConfig.CloudId, out TokenInfo tokenInfoFromStore))
                {
                    // Rechecked after the semaphore is acquired: a caller that queued behind
                    // another fetch gets that fresh token instead of starting a second fetch.
                    if (DateTime.UtcNow - tokenInfoFromStore.TokenCreatedat < _minimumTimeBetweenTokenRefresh)
                    {
                        // The age check uses only creation time, so a token rejected with 401 soon
                        // after being fetched is still handed back until the interval passes.
                        return tokenInfoFromStore; //treat it as if we just fetched it
                    }
                }

                // Makes the network call while holding the semaphore, so other refreshes wait for
                // this one, including its retries.
                var tokenResult = await FetchNewTokenFromConnectWebService(papiConfig, cancellationToken);

                //save it
                var newTokenInfo = new TokenInfo
                {
                    Token = tokenResult,
                    TokenCreatedat = DateTime.UtcNow
                };

                // The indexer overwrites any earlier entry for this CloudId.
                _papiTokens[papiConfig.CloudId] = newTokenInfo;

                return newTokenInfo;
            }
            finally
            {
                // Always released on both the normal path and the exception path, so a failed
                // fetch does not block later refreshes.
                _callGetTokenWebserviceSemaphore.Release();
            }
        }

        /// <summary>
        /// Exchanges a client secret and tenant id for a bearer token at the fixed gettoken path,
        /// sending version "2.1" in the header.
        /// </summary>
        private async Task<string> FetchNewTokenFromConnectWebService(Credentials papiConfig, CancellationToken cancellationToken = default)
        {
            var client = _httpClientFactory.CreateClient(HttpclientName);

            var fullWebserviceUrl = GetUrl(papiConfig.PapiUrl, "/api/provisioning/auth/gettoken");

            // The body is serialized once and the same content object is attached to the request
            // built on each attempt.
            using var content = new StringContent(JsonConvert.SerializeObject(CreatePayload(papiConfig)), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _asyncRetryPolicy.ExecuteAsync(async _ =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, fullWebserviceUrl) { Content = content };

                // This call uses its own fixed version header, separate from the version used by
                // the API call it serves.
                request.Headers.Add("x-api-version", "2.1");

                // The delegate returns any response without checking the status, so only
                // exceptions from SendAsync itself are retried.
                return await client.SendAsync(request, cancellationToken);
            }, cancellationToken);
            // Runs after the retry loop, so an error status from the token service throws
            // HttpRequestException at once with no retry.
            response.EnsureSuccessStatusCode();
            // The token arrives as a JSON string value; deserializing to string removes the
            // surrounding quotes and escapes.
            return JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync(cancellationToken));
        }

        /// <summary>
        /// Joins a configured base URL and a path that starts with '/', so exactly one slash sits
        /// between them.
        /// </summary>
        private string GetUrl(string papiUrl, string path)
        {
            // TrimEnd removes every trailing slash, so a base of "base/" or "base//" with
            // "/api/heartbeat" both give "base/api/heartbeat".
            return $"{papiUrl.TrimEnd('/')}{path}";
        }

        /// <summary>
        /// Builds the token request body from the chosen credential set. The null-conditional
        /// access sends null fields rather than throwing when papiConfig is null.
        /// </summary>
        private AuthPayloadRequest CreatePayload(Credentials papiConfig)
        {
            return new AuthPayloadRequest
            {
                ClientSecret = papiConfig?.ClientSecret,
                TenantId = papiConfig?.TenantId
            };
        }
    }
}
