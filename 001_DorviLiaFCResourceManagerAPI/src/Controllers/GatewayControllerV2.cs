/*
 * Answers a SIP proxy's request for a media gateway for an incoming call, and lets the proxy
 * cancel that request. Get parses and whitelists the request, then records a call activity row
 * along one of three paths: quick connect, join by ID and password, or a pre-provisioned call
 * found by dialed URI. It then looks up certificates, publishes a heartbeat, and asks gateway
 * launchers over RabbitMQ for a gateway zone by zone, retrying until a shared cancellation handler
 * stops it. Replies arrive through a shared GetGatewayCache that is polled by message ID. A static
 * handler collection keyed by SIP call ID links each pending Get to CancelGetGatewayRequest, which
 * can stop it early with a SIP-cancel reason.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Exceptions;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.FC.Library.Database;
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library.Log;
using DorviLia.FC.Library.Apis.ResourceManager.Gateway.Messages;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;
using DorviLia.FC.ResourceManagerAPI.Helpers;
using DorviLia.FC.ResourceManagerAPI.Models;
using static DorviLia.Appliance.Core.Library.Connect.ConnectUriDetails;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using static DorviLia.FC.Library.Apis.ResourceManager.Gateway.CallStatusEnums;


namespace DorviLia.FC.ResourceManagerAPI.Controllers
{
    /// <summary>
    /// V2 implementation of GatewayController.
    ///
    /// The RM publishes a GET_GATEWAY_REQUEST on RabbitMQ and waits for a
    /// GET_GATEWAY_RESPONSE posted back to the API by Gatewaylauncher.
    /// </summary>
    [Route("api/gateway")]
    [ApiController]
    [ApiVersion("1.0")]
    [Produces("application/json")]
    public class GatewayControllerV2 : DorviliaBasecontroller
    {
        // Private fields
        private readonly ILogger<GatewayControllerV2> _logger;
        /// <summary>
        /// Publishes the "RM_get_gateway_completed" event once gateway selection has ended, whether
        /// it succeeded, timed out or was cancelled.
        /// </summary>
        private readonly ICallEventPublisher _callEventPublisher;
        /// <summary>
        /// Optional; Get skips the heartbeat when this is null.
        /// </summary>
        private readonly ICallHeartbeatPublisher _callHeartbeatPublisher;
        private readonly DorviLia.FC.Database.ISynergyConnectRepository _connectrepository;
        private readonly ResourceManagerAPI.Helpers.ITenantConcluder _tenantConcluder;
        /// <summary>
        /// API version taken from the request header in the constructor, defaulting to "1.0", and
        /// echoed in every output built here.
        /// </summary>
        private readonly string _requestedVersion;
        private readonly IConfigOverrides _configToUse;
        private readonly ConnectSipUriWhitelister _sipuriWhitelister;
        private readonly ConnectUriHelper _sipuriHelper;
        private readonly GatewaycallactivityHelper _gatewaycallactivityHelper;
        /// <summary>
        /// Assigned in the constructor but not read by any method here.
        /// </summary>
        private readonly ISipFromUriMatcher _sipFromUriMatcher;
        private readonly IDeviceCertsRepository _deviceCertsRepository;
        private readonly ILobbyCertsRepository _lobbyCertsRepository;
        private readonly ILobbyEnabledDevicesRepository _lobbyEnabledDevicesRepository;
        private readonly ICallTelemetrySink _callTelemetrySink;
        private readonly IGatewayContentFactory _gatewayContentFactory;
        /// <summary>
        /// Time a request may go with no response at all in one zone before GetGatewayInZone gives
        /// up on that zone; a constructor argument can override it.
        /// </summary>
        private readonly TimeSpan _timeToWaitForSomeoneToAcceptCall = TimeSpan.FromSeconds(3);
        /// <summary>
        /// After a launcher has answered ACCEPTED, time allowed for it to reach COMPLETED or FAILED
        /// before the zone is abandoned; a constructor argument can override it.
        /// </summary>
        private readonly TimeSpan _timeToWaitForGatewayToBeReady = TimeSpan.FromSeconds(20);
        // RM↔Gatewaylauncher coordination goes through RabbitMQ. The RM publishes
        // a GET_GATEWAY_REQUEST and awaits the matching GET_GATEWAY_RESPONSE posted back on the API.
        private readonly IGetGatewayPublisher _getGatewayPublisher;
        /// <summary>
        /// Shared cache keyed by published message ID, from which GetGatewayInZone reads launcher
        /// responses; TryGetGatewayForCallFromMediaServers prunes it after each allocation.
        /// </summary>
        private readonly GetGatewayCache _getGatewayCache;
        /// <summary>
        /// Upper bound on a whole allocation, passed to the cancellation handler as its maximum run
        /// time, so every retry and zone loop stops once it elapses.
        /// </summary>
        private readonly TimeSpan _maxTimeToGettingGatewayFromGatewaylaunchers = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Static because each HTTP request gets its own controller instance, and
        /// CancelGetGatewayRequest must find the handler a different request's Get created.
        /// Handlers are keyed by SIP call ID and linked to the caller's cancellation token.
        /// </summary>
        private static readonly LinkedExpiryingCancellationtokenHandlerCollection _getGatewayRequestCancellationHandlers = new LinkedExpiryingCancellationtokenHandlerCollection();
        /// <summary>
        /// Reason string set by a manual cancel and checked after the retry loop to tell a SIP
        /// CANCEL apart from a timeout.
        /// </summary>
        private static readonly string _sipCancelledCancellationReason = "SipCancelled";


        /// <summary>
        /// Receives all collaborators by injection; the three optional TimeSpan arguments replace
        /// the default accept, ready and overall timeouts when given.
        /// </summary>
        public GatewayControllerV2(
            DorviLia.FC.Database.ISynergyConnectRepository connectrepository,
            IHttpContextAccessor httpContextAccessor,
            IConfigOverrides configToUse,
            IGetGatewayPublisher getGatewayPublisher,
            GetGatewayCache getGatewayCache,
            ICallEventPublisher callEventPublisher,
            ICallHeartbeatPublisher callHeartbeatPublisher,
            ICallTelemetrySink callTelemetrySink,
            ConnectSipUriWhitelister sipuriWhitelister,
            ConnectUriHelper sipuriHelper,
            GatewaycallactivityHelper gatewaycallactivityHelper,
            ISipFromUriMatcher sipFromUriMatcher,
            ITenantConcluder tenantConcluder,
            IDeviceCertsRepository deviceCertsRepository,
            ILobbyCertsRepository lobbyCertsRepository,
            ILobbyEnabledDevicesRepository lobbyEnabledDevicesRepository,
            IGatewayContentFactory gatewayContentFactory,
            ILogger<GatewayControllerV2> logger,
            TimeSpan? overriddenTimeToWaitForSomeoneToAcceptCall = null,
            TimeSpan? overriddenTimeToWaitForGatewayToBeReady = null,
            TimeSpan? overriddenMaxTimeToGettingGatewayFromGatewaylaunchers = null) :
            base(nameof(GatewayControllerV2), logger)
        {
            _connectrepository = connectrepository;
            // Reads the version header once per request, falling back to "1.0" when it is absent.
            _requestedVersion = HttpContextHelper.GetHeader_version(httpContextAccessor.HttpContext, logger, "1.0");
            _configToUse = configToUse;
            _callEventPublisher = callEventPublisher;
            _callHeartbeatPublisher = callHeartbeatPublisher;
            _getGatewayPublisher = getGatewayPublisher;
            _getGatewayCache = getGatewayCache;
            _sipuriWhitelister = sipuriWhitelister;
            _sipuriHelper = sipuriHelper;
            _tenantConcluder = tenantConcluder;
            _gatewaycallactivityHelper = gatewaycallactivityHelper;
            _sipFromUriMatcher = sipFromUriMatcher;
            _deviceCertsRepository = deviceCertsRepository;
            _lobbyCertsRepository = lobbyCertsRepository;
            _lobbyEnabledDevicesRepository = lobbyEnabledDevicesRepository;
            _gatewayContentFactory = gatewayContentFactory;
            _logger = logger;
            _callTelemetrySink = callTelemetrySink;
            // Each override is applied only when supplied, so passing null keeps the default wait
            // for that stage.
            if (overriddenTimeToWaitForSomeoneToAcceptCall is not null)
            {
                _timeToWaitForSomeoneToAcceptCall = overriddenTimeToWaitForSomeoneToAcceptCall.Value;
            }
            if (overriddenTimeToWaitForGatewayToBeReady is not null)
            {
                _timeToWaitForGatewayToBeReady = overriddenTimeToWaitForGatewayToBeReady.Value;
            }
            if (overriddenMaxTimeToGettingGatewayFromGatewaylaunchers is not null)
            {
                _maxTimeToGettingGatewayFromGatewaylaunchers = overriddenMaxTimeToGettingGatewayFromGatewaylaunchers.Value;
            }
        }

        /// <summary>
        /// Handle incoming call (GET_GATEWAY_REQUEST)
        /// </summary>
        /// <remarks>
        /// GET to request a Gateway from Resource Manager for an incoming call. Parameters are sent as a JSON-string in the URL. Note the parameter "model".
        /// </remarks>
        /// <param name="model">JSON-string sent as URL-parameter</param>
        /// <param name="parentCancellationToken">CancellationToken cancelling the API call that is sent to this method.
        /// Do not use inside this method, rather get a child CT and send this into all methods that can wait for results
        /// and don't use the linked to the API call</param>
        /// <returns>OutputGetWebrtcGateway, JSON-data with the following fields
        ///  - StatusCode (100 = Ok)
        ///  - ApiVersion
        /// and if status Ok...
        ///  - ResourceId
        ///  - ServerIp
        ///  - Port
        /// </returns>
        [HttpGet("Get"), HttpPost("Get")]
        public async Task<OutputGetWebrtcGateway> Get(string model = null, CancellationToken parentCancellationToken = default(CancellationToken))
        {
            // Start time shared by the activity rows, the rejection rows and the allocation
            // duration in telemetry.
            DateTimeOffset intiated = DateTimeOffset.UtcNow;
            GatewayRequestModel modelParsed = null;
            ConnectUriDetails connectUriDetails = null;
            LinkedExpiryingCancellationtokenHandler cancelHandler = null;
            GatewayRequestModelWithWashedFields modelwashed = null;
            GatewayCallActivity gatewaycallactivity = null;
            OutputGetWebrtcGateway gatewayOutput = null;
            string selectedServerZone = null;
            DeviceCert deviceCert = null;
            LobbyCert lobbyCert = null;

            try
            {
                // Any failure here, including a body read error, bad JSON or a missing SipUriTo or
                // SipCallId, becomes an InvalidInput reply without creating any database row.
                modelParsed = await ValidateAndParseGetInput(nameof(model), model, parentCancellationToken);
            }
            catch (Exception ex)
            {
                var invalidInputOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.InvalidInput, _requestedVersion, ex.Message);
                LoggFailedToParseInput(model, invalidInputOutput);
                return invalidInputOutput;
            }

            // A non-whitelisted dialed URI is answered at once; this return, like the input
            // failure above, happens before the try block, so no telemetry is sent for it.
            var attackResult = HandleSipAttack(modelParsed);
            if (attackResult is not null) { return attackResult; }

            // Parsed details of the dialed URI are reused for tenant lookup, dual-screen flags and
            // gateway content.
            connectUriDetails = _sipuriHelper.GetConnectUriDetails(modelParsed.SipUriTo);

            if (connectUriDetails.CallOptions.DualScreen)
            {
                _logger.Jalvivia().Debug("Dual screen option found in uri, replaced URI: " + modelParsed.SipUriTo);
            }

            // prepare to abort call (when CANCEL is received)
            cancelHandler = _getGatewayRequestCancellationHandlers.CreateAndAdd(modelParsed.SipCallId, parentCancellationToken, _maxTimeToGettingGatewayFromGatewaylaunchers);

            // Built after the cancel handler is registered; the catch below relies on this object
            // being non-null when it logs the original SipUriTo.
            modelwashed = new GatewayRequestModelWithWashedFields(modelParsed, _sipuriHelper);

            try
            {
                #region check and lookup call in database
                // Runs inside the try, so a throw here is logged and ends in an InternalError
                // reply like any other failure.
                modelwashed.AssertProperties();

                bool liveCaptionsEnabled = false;
                // Quick connect is tested first; a URI that matches both checks takes the
                // quick-connect branch.
                bool isquickconnect = _sipuriHelper.HasDialedQuickConnectUri(modelwashed.WashedSipUriTo);
                var isot = _sipuriHelper.TryGetJoinByIdAndPasswordInfo(modelwashed.WashedSipUriTo, out var joinByIdAndPasswordInfo);


                // Each branch must leave gatewaycallactivity set, because the certificate,
                // heartbeat and allocation steps below read its tenant, caller and meeting type.
                if (isquickconnect)
                {
                    var tenantId = await _tenantConcluder.GetTenantIdForCall(connectUriDetails, modelwashed.WashedSipUriFrom);
                    gatewaycallactivity = await _gatewaycallactivityHelper.CreateEmptyHolderRowInGatewayActivityTableForConnectGo(tenantId, modelwashed, intiated, connectUriDetails.CallOptions.DualScreen);
                }
                else if (isot)
                {
                    _logger.Jalvivia().Debug($"Join By ID and Password call with meeting type '{joinByIdAndPasswordInfo.MeetingType}' and meeting ID '{joinByIdAndPasswordInfo.MeetingId}'.");
                    var tenantId = await _tenantConcluder.GetTenantIdForCall(connectUriDetails, modelwashed.WashedSipUriFrom);
                    gatewaycallactivity = await _gatewaycallactivityHelper.CreateEmptyHolderRowInGatewayActivityTableForJoinByIdAndPassword(tenantId, joinByIdAndPasswordInfo, modelwashed, intiated, connectUriDetails.CallOptions.DualScreen);
                }
                else
                {
                    // Picks the newest matching provisioned call; when none exists the helper has
                    // already written a rejection row.
                    var preprovisionedcall = await FindProvisionedCall(modelwashed, intiated);

                    // The tenant is worked out before the null check, passing the provisioned
                    // call, which may be null.
                    var tenantId = await _tenantConcluder.GetTenantIdForCall(connectUriDetails, modelwashed.WashedSipUriFrom, preprovisionedcall);

                    // No provisioned call ends the request here with a tenant-not-found status;
                    // the finally block still runs but emits nothing, as no activity exists yet.
                    if (preprovisionedcall is null)
                    {
                        gatewayOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.InternalError_TenantForCallNotFound, _requestedVersion);
                        LoggResultsModel(modelwashed, gatewayOutput);
                        return gatewayOutput;
                    }
                    else if (string.IsNullOrWhiteSpace(preprovisionedcall.MeetingUrl))
                    {
                        // A provisioned call without a meeting URL is stored as a rejected row
                        // with its own end reason and the caller gets Rejected_MissingMeetingUri.
                        await _gatewaycallactivityHelper.REJECT_newRow(tenantId, preprovisionedcall, modelwashed, intiated, GatewaycallEndreasonEnum.REJECTED_PROVISIONED_CALL_HAS_NO_MEETINGURL);
                        gatewayOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.Rejected_MissingMeetingUri, _requestedVersion);
                        LoggResultsModel(modelwashed, gatewayOutput);
                        return gatewayOutput;
                    }
                    // set live captions
                    liveCaptionsEnabled = preprovisionedcall.LiveCaptionsEnabled;
                    // Only this branch can turn live captions on; quick-connect and join-by-ID
                    // calls keep the default of false.
                    gatewaycallactivity = await _gatewaycallactivityHelper.CreateEmptyHolderRowInGatewayActivityTableForPreprovisionedCall(tenantId, preprovisionedcall, modelwashed, intiated, connectUriDetails.CallOptions.DualScreen);
                    preprovisionedcall = null;
                }

                // Certificates are looked up only for quick connect or Teams meetings; other calls
                // go on with both certificates null.
                if (isquickconnect || ConnectMeetingTypeIdentifier.IsTeamsMeeting(gatewaycallactivity.MeetingTypeIdentifier))
                {
                    var deviceCertTask = _deviceCertsRepository.GetByDeviceUri(modelwashed.WashedSipUriFrom, gatewaycallactivity.TenantId);

                    // A device certificate for the calling URI within the tenant wins; the lobby
                    // certificate is looked for only when it is missing.
                    deviceCert = await deviceCertTask;
                    if (deviceCert is not null)
                    {
                        _logger.Jalvivia().Debug($"Using certificate for {modelwashed.WashedSipUriFrom}");
                    }
                    else
                    {
                        // A lobby certificate is used only when the caller is a trusted endpoint
                        // of the tenant, and then the first one the tenant has is taken.
                        if (await _lobbyEnabledDevicesRepository.IsTrustedEndpointUri(gatewaycallactivity.TenantId, gatewaycallactivity.Caller))
                        {
                            var lobbyCerts = await _lobbyCertsRepository.GetAllByTenantId(gatewaycallactivity.TenantId);
                            lobbyCert = lobbyCerts?.FirstOrDefault();
                            if (lobbyCert is not null)
                            {
                                _logger.Jalvivia().Debug($"Using lobby certificate for tenant {gatewaycallactivity.TenantId}");
                            }
                        }
                    }
                }

                // Vendor and SIP REFER support are read once from the request headers and passed
                // both to the heartbeat and to the gateway content.
                string callerDeviceVendor = SipHeaderHelper.GetCallerDeviceVendor(modelParsed.UserAgent);
                bool callerSupportsSipRefer = SipHeaderHelper.CallerSupportsSipRefer(modelParsed.AllowedMethods);

                // The heartbeat is sent before allocation begins, with the two caller fields added
                // to the activity data.
                if (_callHeartbeatPublisher != null)
                {
                    var callmonitordata = gatewaycallactivity.ToCallMonitorDataClass();
                    callmonitordata.CallerDeviceVendor = callerDeviceVendor;
                    callmonitordata.CallerSupportsSipRefer = callerSupportsSipRefer;
                    await _callHeartbeatPublisher.Send(callmonitordata);
                }

                (gatewayOutput, selectedServerZone) = await TryGetGatewayForCallFromMediaServers(gatewaycallactivity, cancelHandler, connectUriDetails, deviceCert, lobbyCert, liveCaptionsEnabled, isquickconnect, callerDeviceVendor, callerSupportsSipRefer);
                // Sent whatever the allocation result was, including cancelled and timed-out
                // replies; its own failures are only logged.
                await SendMediahostHasBeenSelectedOnRabbitmq(gatewaycallactivity, connectUriDetails.CallOptions.DualScreen);
                return gatewayOutput;

                #endregion
            }
            catch (Exception ex)
            {
                // The dialed URI from the proxy is logged here, and the reply itself is logged
                // again by CreateAndReturnFailureOutput.
                LogDetailedExceptioninfo(modelwashed.OriginalDataFromProxy.SipUriTo, ex);

                // Records an unknown-exception end reason; gatewaycallactivity may still be null
                // if the failure came before a row was created.
                await _gatewaycallactivityHelper.SetEndreasonUnknownException(modelwashed, intiated, gatewaycallactivity);

                return CreateAndReturnFailureOutput(modelwashed, ex);
            }
            finally
            {
                // Runs for every exit from the try block, so each created activity gets an
                // allocation event, with host and zone empty when none was chosen.
                EmitCallAllocationTelemetry(gatewaycallactivity, gatewayOutput?.Resource?.Hostname, selectedServerZone, intiated);
            }
        }

        /// <summary>
        /// Emits a 'call_allocation' telemetry event so post-call metrics can answer what server
        /// and zone actually ended up handling the call.
        /// </summary>
        private void EmitCallAllocationTelemetry(GatewayCallActivity gatewayCallActivity, string mediaNode, string serverZone, DateTimeOffset started)
        {
            // With no activity row there is no tenant or ID to tag the event with, so nothing is
            // emitted.
            if (gatewayCallActivity is null) { return; }
            try
            {
                // Duration from the start of Get to now; for a start 1.5 s ago this is about 1500,
                // written with invariant culture so the decimal mark is always a point.
                float durationMs = (float)(DateTimeOffset.UtcNow - started).TotalMilliseconds;
                var values = new Dictionary<string, CallTelemetryValue>
                {
                    ["call_allocation.ms"] = new CallTelemetryValue { Value = durationMs.ToString(System.Globalization.CultureInfo.InvariantCulture), DataType = "float" },
                };
                // Host and zone are added only when present, so a failed allocation emits just the
                // duration.
                if (!string.IsNullOrEmpty(mediaNode))
                {
                    values["call_allocation.media_node"] = new CallTelemetryValue { Value = mediaNode, DataType = "string" };
                }
                if (!string.IsNullOrEmpty(serverZone))
                {
                    values["call_allocation.server_zone"] = new CallTelemetryValue { Value = serverZone, DataType = "string" };
                }

                _callTelemetrySink.Emit(new CallTelemetry
                {
                    Kind = "event",
                    TenantId = gatewayCallActivity.TenantId,
                    GatewayCallActivityId = gatewayCallActivity.Id,
                    Source = "resource_manager",
                    Timestamp = started,
                    Tags = { ["hostname"] = Appliance.Core.Library.Network.NetworkHelper.GetHostname() },
                    Values = values
                });
            }
            catch (Exception ex)
            {
                _logger.Jalvivia().Warning(ex, $"Failed to emit call allocation telemetry for gateway call activity {gatewayCallActivity.Id}.");
            }
        }

        /// <summary>
        /// Tells listeners which activity ended gateway selection, including dual-screen state and,
        /// for common dial URIs, which other tenants share that URI.
        /// </summary>
        private async Task SendMediahostHasBeenSelectedOnRabbitmq(GatewayCallActivity gatewayCallActivity, bool isDualScreen)
        {
            try
            {
                var tenantsIdsHavingSameCommonUri = new List<string>();
                // The other-tenant lookup is done only for calls made through a common dial URI;
                // otherwise an empty list is sent.
                if (gatewayCallActivity.UsedCommonDialUri)
                {
                    tenantsIdsHavingSameCommonUri = await TryGetAllOtherTenantsThatHavePreprovisionedMeetingsWithThisCommonuri(gatewayCallActivity.TenantId, gatewayCallActivity.DialedUri);
                }

                // Both CommonDialUri and EndpointDialUri are filled from the same DialedUri of the
                // activity.
                await _callEventPublisher.SendCallEvent(new CallEvent()
                {
                    CallId = gatewayCallActivity.SessionId,
                    CallEventId = "RM_get_gateway_completed",
                    Content = new GatewaycallactivityWithTenantid()
                    {
                        Caller = gatewayCallActivity.Caller,
                        CommonDialUri = gatewayCallActivity.DialedUri,
                        EndpointDialUri = gatewayCallActivity.DialedUri,
                        EndpointDisplayName = gatewayCallActivity.EndpointDisplayName,
                        GatewaycallId = gatewayCallActivity.GatewayCallId,
                        GatewaycallActivityId = gatewayCallActivity.Id,
                        IsDualScreen = isDualScreen,
                        MeetingId = gatewayCallActivity.MeetingId,
                        MeetingTypeIdentifier = gatewayCallActivity.MeetingTypeIdentifier,
                        MeetingUrl = gatewayCallActivity.MeetingURL,
                        SessionId = gatewayCallActivity.SessionId,
                        TenantId = gatewayCallActivity.TenantId,
                        UsedCommonDialUri = gatewayCallActivity.UsedCommonDialUri,
                        TenantsHavingSameCommonUri = tenantsIdsHavingSameCommonUri
                    }.ToJson()
                });
            }
            catch (Exception ex)
            {
                _logger.Jalvivia().Warning($"Failed with '{ex.Message}' when trying to send call event " +
                    $"'RM_get_gateway_completed' on RabbitMQ for gatewaycallActivity {gatewayCallActivity.Id}.");
            }
        }

        /// <summary>
        /// Finds tenants other than the given one that have provisioned meetings on the same common
        /// URI; any repository failure yields an empty list instead of an exception.
        /// </summary>
        private async Task<List<string>> TryGetAllOtherTenantsThatHavePreprovisionedMeetingsWithThisCommonuri(string tenantToIgnore, string commonDialUriUsed)
        {
            try
            {
                var tenantsIdsHavingSameCommonUri = await _connectrepository.GetAllOtherTenantsThatHavePreprovisionedMeetingsWithThisCommonuri(tenantToIgnore, commonDialUriUsed);
                return tenantsIdsHavingSameCommonUri; // note that this might be an empty list if no other tenants use same uri
            }
            catch (Exception ex)
            {
                _logger.Jalvivia().Warning($"Failed with '{ex.Message}' when trying to fetch all other tenantids " +
                    $"from the database that have the some commonuri ({commonDialUriUsed}) preprovisioned.");
                return new List<string>();
            }
        }

        /// <summary>
        /// Builds the gateway content once, then retries full zone sweeps until a sweep returns
        /// status code 0 or the cancellation handler stops. It returns a cancelled or timed-out
        /// reply as needed, plus the zone that answered.
        /// </summary>
        private async Task<(OutputGetWebrtcGateway gatewayOutput, string selectedServerZone)> TryGetGatewayForCallFromMediaServers(GatewayCallActivity gatewayCallActivity, LinkedExpiryingCancellationtokenHandler cancelHandler, ConnectUriDetails connectUriDetails, DeviceCert deviceCert, LobbyCert lobbyCert, bool liveCaptionsEnabled, bool isQuickConnectCall, string callerDeviceVendor, bool callerSupportsSipRefer)
        {
            var gatewayContentFactoryInput = new GatewayContentFactoryInput()
            {
                GatewayCallActivity = gatewayCallActivity,
                ConnectUriDetails = connectUriDetails,
                DeviceCert = deviceCert,
                LobbyCert = lobbyCert,
                LiveCaptionsEnabled = liveCaptionsEnabled,
                IsQuickConnectCall = isQuickConnectCall,
                CallerDeviceVendor = callerDeviceVendor,
                CallerSupportsSipRefer = callerSupportsSipRefer
            };
            // Content is built once and reused unchanged by every retry and every zone.
            CreateGatewayContent createGatewayContent = await _gatewayContentFactory.CreateAsync(gatewayContentFactoryInput);

            // Only a reply whose header status code equals this value counts as success and ends
            // the retry loop.
            var expectedStatusCode = 0;
            OutputGetWebrtcGateway gatewayOutput = null;
            string selectedServerZone = null;
            // The handler stops the loop on a SIP CANCEL, on the caller's token, or after the
            // overall maximum run time.
            while (cancelHandler.CanContinue())
            {
                try
                {
                    (gatewayOutput, selectedServerZone) = await GetGateway(createGatewayContent, cancelHandler);

                    // On success the activity row gets the media host name, and a timestamp only
                    // for non-quick-connect calls; quick connect passes null.
                    if (gatewayOutput is not null && gatewayOutput.Header.StatusCode == expectedStatusCode)
                    {
                        await _connectrepository.UpdateGatewaycallactivityWithMediahostname(gatewayCallActivity.Id, gatewayOutput.Resource.Hostname, !isQuickConnectCall ? DateTimeOffset.UtcNow : null);
                        LoggResultsActivity(gatewayCallActivity, gatewayOutput);
                        break;
                    }
                }
                catch (PublishException ex)
                {
                    // Catching exceptions that are thrown from T in Task<T>
                    _logger.Jalvivia().Warning(ex, "The gateway request message for the call session '" +
                        gatewayCallActivity.SessionId + "' was not published successfully.");
                }
                catch (Exception ex)
                {
                    // any other exceptions is thrown here (such as parsing)
                    _logger.Jalvivia().Warning(ex,
                        "An error occured while getting gateway for call with session id (SIP call ID) '" +
                        gatewayCallActivity.SessionId + "', will retry.");
                }
                // Pause between full sweeps; it takes no token, so a cancel is noticed at the next
                // CanContinue check.
                await Task.Delay(TimeSpan.FromSeconds(2));
            }

            // clean up the cache
            _getGatewayCache.RemoveOldResponses(1);

            // return a cancelled result if it was cancelled
            if (cancelHandler.ReasonForCancellation == _sipCancelledCancellationReason)
            {
                await _connectrepository.UpdateGatewaycallactivityAsEnded(
                    gatewayCallActivity.Id,
                    "REJECTED_BY_SIP_CANCEL",
                    false);

                gatewayOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.Errored_SipCancelled, _requestedVersion);
                _logger.Jalvivia().Information($"Gateway allocation was interrupted by SIP CANCEL.");
                return (gatewayOutput, selectedServerZone);
            }

            // return a timed out result if no gateway was found
            if (gatewayOutput == null)
            {
                await _connectrepository.UpdateGatewaycallactivityAsEnded(
                    gatewayCallActivity.Id,
                    "REJECTED_TIMEDOUT_ALL_GATEWAYLAUNCHERS_FAILED_TO_ACCEPT",
                    false);

                gatewayOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.Rejected_TimedOut, _requestedVersion);
                _logger.Jalvivia().Error($"No hosts accepted the call with session id '{gatewayCallActivity.SessionId}' within: {cancelHandler.MaxRunTime.Seconds} seconds. Endreason RanOutOfTimeZeroMediaserverAcceptedCall");
            }

            return (gatewayOutput, selectedServerZone);
        }

        /// <summary>
        /// Tries each zone in priority order and stops at the first reply with status code 0,
        /// returning it with that zone's name.
        /// </summary>
        private async Task<(OutputGetWebrtcGateway gatewayOutput, string selectedServerZone)> GetGateway(CreateGatewayContent createGatewayContent, LinkedExpiryingCancellationtokenHandler cancelHandler)
        {
            OutputGetWebrtcGateway gatewayOutput = null;
            string selectedServerZone = null;

            // The configured sequence is turned into an ordered list and "DEFAULT" is always tried
            // last; if the helper yields zones A and B, the order is A, B, DEFAULT.
            var zones = ZoneHelper.CreateZonePriorityList(_configToUse.ServerZoneSequence, _logger);
            zones.Add("DEFAULT");
            foreach (var zone in zones)
            {
                try
                {
                    gatewayOutput = await GetGatewayInZone(zone, createGatewayContent, cancelHandler);
                }
                catch (PublishException ex)
                {
                    // A publish failure in one zone moves on to the next zone while time remains,
                    // and otherwise ends the sweep.
                    _logger.Jalvivia().Warning(ex, $"Failed to publish gateway request in zone {zone} for call with Id { createGatewayContent.SIPCallId}. Going to next zone.");
                    if (cancelHandler.CanContinue())
                    {
                        continue;
                    }
                    break;
                }

                // True only when a reply exists and its status code is 0; a FAILED reply
                // (InternalError) falls through to the next zone.
                bool gatewayWasNotNull = gatewayOutput?.Header.StatusCode == 0;
                if (gatewayOutput is not null && gatewayWasNotNull)
                {
                    selectedServerZone = zone;
                    break;
                }

                // Stops before the next zone once the handler has ended, so a cancel or timeout is
                // not followed by further publishes.
                if (!cancelHandler.CanContinue())
                {
                    break;
                }

                // If every zone fails, the value returned is the last zone's output, which may be
                // null.
                _logger.Jalvivia().Warning($"Failed to get gateway in zone {zone} for call with " +
                    $"Id {createGatewayContent.SIPCallId} and URI {createGatewayContent.ToURI}. " +
                    $"Going to next zone.");
            }
            return (gatewayOutput, selectedServerZone);
        }

        /// <summary>
        /// Publishes one request for the zone and polls the shared cache every 200 ms for the
        /// response with the returned message ID. It yields a Ready output on COMPLETED,
        /// InternalError on FAILED, and null when time runs out before an answer.
        /// </summary>
        private async Task<OutputGetWebrtcGateway> GetGatewayInZone(string zone, CreateGatewayContent createGatewayContent, LinkedExpiryingCancellationtokenHandler cancelHandler)
        {
            OutputGetWebrtcGateway gatewayOutput = null;

            _logger.Jalvivia().Information($"Sending get gateway request: SIP Call Id - {createGatewayContent.SIPCallId} | " +
                $"Dialed URI - {createGatewayContent.ToURI} | Meeting Type: {createGatewayContent.Type} | Zone - {zone}");

            // The message ID returned here is the key the launcher's response is stored under in
            // the cache.
            string messageId = await _getGatewayPublisher.SendGetGatewayRequest(createGatewayContent, zone, _timeToWaitForSomeoneToAcceptCall.Milliseconds);

            var startOfWait = DateTime.UtcNow;
            // MaxValue marks that no ACCEPTED reply has been seen yet, so the first one sets the
            // timestamp and later polls keep it.
            var acceptedSeen = DateTime.MaxValue;
            while (cancelHandler.CanContinue())
            {
                if (_getGatewayCache.MessageIdToGetGatewayResponse.TryGetValue(messageId, out GetGatewayResponse response))
                {
                    // Once any response exists, the no-reply timeout below no longer applies; an
                    // accepted request is limited by the ready timeout and the overall handler
                    // instead.
                    if (response.RequestState == GetGatewayResponse.RequestStateEnum.ACCEPTED)
                    {
                        if (acceptedSeen == DateTime.MaxValue)
                        {
                            _logger.Jalvivia().Information($"Request for call with Id {createGatewayContent.SIPCallId} and URI {createGatewayContent.ToURI} was accepted in zone {zone}");
                            acceptedSeen = DateTime.UtcNow;
                        }
                        // With the 20 s default, an acceptance seen 1 s into the wait abandons the
                        // zone at about 21 s, unless the overall limit ends the loop first.
                        if (acceptedSeen.Add(_timeToWaitForGatewayToBeReady) < DateTime.UtcNow)
                        {
                            _logger.Jalvivia().Error($"Gateway timed out waiting for call with Id {createGatewayContent.SIPCallId} and URI {createGatewayContent.ToURI} on host: {response.SipHostName}");
                            break;
                        }
                    }
                    else if (response.RequestState == GetGatewayResponse.RequestStateEnum.COMPLETED)
                    {
                        _logger.Jalvivia().Debug("Gateway for call with Id " + createGatewayContent.SIPCallId + " is ready");
                        // The launcher's host IP, port, name and contact host from the response
                        // become the resource the proxy connects to.
                        gatewayOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.Ready, _requestedVersion, "OK")
                        {
                            Resource = new OutputGetWebrtcGateway.ResourceInfo()
                            {
                                Ip = response.SipHostIp,
                                Port = response.SipPort,
                                Hostname = response.SipHostName,
                                ContactHost = response.SipContactHost
                            }
                        };
                        break;
                    }
                    else if (response.RequestState == GetGatewayResponse.RequestStateEnum.FAILED)
                    {
                        _logger.Jalvivia().Error("Gateway failed to start for call with id " + createGatewayContent.SIPCallId);
                        gatewayOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.InternalError, _requestedVersion);
                        break;
                    }
                }
                else if (startOfWait.Add(_timeToWaitForSomeoneToAcceptCall) < DateTime.UtcNow)
                {
                    _logger.Jalvivia().Error($"Gateway request was not accepted in zone {zone} for call with id {createGatewayContent.SIPCallId}.");
                    break;
                }

                // Poll interval; each pass also rechecks the cancellation handler.
                await Task.Delay(TimeSpan.FromMilliseconds(200));
            }
            return gatewayOutput;
        }

        //----------------------------------------------------------------------------------------

        private async Task<GatewayRequestModel> ValidateAndParseGetInput(string inputName, string inputValue, CancellationToken parentCancellationToken)
        {
            // When no "model" value is given, the raw request body is read as the JSON, which lets
            // POST callers send it in the body.
            if (inputValue is null)
            {
                try
                {
                    using var reader = new StreamReader(Request.Body);
                    inputValue = await reader.ReadToEndAsync(parentCancellationToken);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Failed when trying to read the input from body. Failed with the error; \"" + ex.Message + "\".");
                }
            }

            // Both a null body and an empty string are rejected here.
            if (string.IsNullOrEmpty(inputValue)) { throw new ArgumentException("Input string sent in '" + inputName + "' was empty."); }
            GatewayRequestModel output;
            try
            {
                // Uses System.Text.Json defaults; its error message and the full raw input are put
                // into the exception text, which Get returns to the caller.
                output = (GatewayRequestModel)JsonSerializer.Deserialize(inputValue, typeof(GatewayRequestModel));
            }
            catch (Exception ex)
            {
                var message = "Input is not an valid JSON string.\n\nERROR MESSAGE FROM PARSING OF INPUT\n" + ex.Message + "\n\nACTUAL INPUT\n" + inputValue;
                throw new ArgumentException(message);
            }

            // SipUriTo and SipCallId are required because the whitelist check, URI parsing and the
            // cancel-handler key all depend on them.
            if (string.IsNullOrWhiteSpace(output.SipUriTo)) { throw new ArgumentException("Input GatewayRequestModel.SipUriTo was empty."); }
            if (string.IsNullOrWhiteSpace(output.SipCallId)) { throw new ArgumentException("Input GatewayRequestModel.SipCallId was empty."); }

            return output;
        }


        /// <summary>
        /// Chooses among provisioned calls that share a dialed URI: null for none, the only row for
        /// one, otherwise the row with the latest ModifiedAt_utc, e.g. rows modified at 10:00 and
        /// 10:05 give the 10:05 row.
        /// </summary>
        private GatewayCall SelectMostLikelyProvisionedCall(List<GatewayCall> callsFoundWithSameSip)
        {
            if (callsFoundWithSameSip == null || callsFoundWithSameSip.Count == 0) { return null; }

            if (callsFoundWithSameSip.Count == 1) { return callsFoundWithSameSip.First(); } // only one row, simple

            // otherwise select the newest ordered by modified time
            return callsFoundWithSameSip.OrderByDescending(r => r.ModifiedAt_utc).FirstOrDefault();
        }

        /// <summary>
        /// Wraps any unexpected exception into an InternalError reply carrying the exception
        /// message, and logs it.
        /// </summary>
        private OutputGetWebrtcGateway CreateAndReturnFailureOutput(GatewayRequestModelWithWashedFields model, Exception ex)
        {
            var gatewayOutput = new OutputGetWebrtcGateway(GatewayGetStatusEnum.InternalError, _requestedVersion, ex.Message);
            LoggResultsModel(model, gatewayOutput);
            return gatewayOutput;
        }

        /// <summary>
        /// Writes the fully formatted exception to the error log; the reply is logged separately by
        /// the caller.
        /// </summary>
        private void LogDetailedExceptioninfo(string sipUriTo, Exception ex)
        {
            var exCompleteMessage = ExceptionHelper.GetFormattedException(ex, true);
            var msg = $"Get for '{sipUriTo}' failed in outer exception, actual response is logged in seperate log statement.{System.Environment.NewLine}{exCompleteMessage}";

            _logger.Jalvivia().Error(msg);
        }

        /// <summary>
        /// Logs a successful allocation using the activity's dialed URI, caller and session ID, and
        /// is skipped when the reply has no header.
        /// </summary>
        private void LoggResultsActivity(GatewayCallActivity gatewayCallActivity, OutputGetWebrtcGateway results)
        {
            if (results.Header is not null)
            {
                var msg = $"GET was called --> '{results.Header?.StatusName}';{System.Environment.NewLine}IN: SipUriTo={gatewayCallActivity.DialedUri}, SipUriFrom={gatewayCallActivity.Caller}, SipCallId={gatewayCallActivity.SessionId},{System.Environment.NewLine}OUT: status={results.Header?.StatusName}({results.Header?.StatusCode}) Mediahostname: {results.Resource?.Hostname}";
                if (results.Header?.StatusDescription is not null) { msg += ", statusDescription=" + results.Header.StatusDescription; }
                _logger.Jalvivia().Information($"{msg}.");
            }
        }

        /// <summary>
        /// Logs a parse failure with at most the first 200 characters of the raw input; a
        /// 350-character model logs only its first 200.
        /// </summary>
        private void LoggFailedToParseInput(string model, OutputGetWebrtcGateway results)
        {
            if (results.Header is not null)
            {
                var msg = $"GET was called --> '{results.Header?.StatusName}';\nIN: InvalidInputReceived(first200):{(model?.Length > 200 ? model.Substring(0, 200) : model)},\nOUT: status={results.Header?.StatusName}({results.Header?.StatusCode}) Mediahostname: {results.Resource?.Hostname}";
                if (results.Header?.StatusDescription is not null) { msg += ", statusDescription=" + results.Header.StatusDescription; }
                _logger.Jalvivia().Information($"{msg}.");
            }
        }

        /// <summary>
        /// Logs a reply using the washed fields, falling back to the washed caller and then the
        /// proxy's original data when a value is missing.
        /// </summary>
        private void LoggResultsModel(GatewayRequestModelWithWashedFields model, OutputGetWebrtcGateway results)
        {
            if (results.Header is not null)
            {
                var msg = $"GET was called --> '{results.Header?.StatusName}';{System.Environment.NewLine}IN: SipUriTo={model?.WashedSipUriTo ?? model?.WashedSipUriFrom}, SipUriFrom={model?.WashedSipUriFrom ?? model?.OriginalDataFromProxy?.SipUriFrom}, SipCallId={model?.OriginalDataFromProxy?.SipCallId},{System.Environment.NewLine}OUT: status={results.Header?.StatusName}({results.Header?.StatusCode}) Mediahostname: {results.Resource?.Hostname}";
                if (results.Header?.StatusDescription is not null) { msg += ", statusDescription=" + results.Header.StatusDescription; }
                _logger.Jalvivia().Information($"{msg}.");
            }
        }

        /// <summary>
        /// Cancel a GET. This method shall be called from Connect Proxies when a Call is cancelled prior to a 100 OK. i.e. when ProxyServer receives SIP CANCEL from Caller.
        /// </summary>
        /// <param name="requestToCancel">JSON-string sent as URL-parameter</param>
        /// <returns>outputCancelGateway, JSON-data with the following fields
        ///  - StatusCode (100 = Ok)
        ///  - ApiVersion
        /// and if status Ok...
        ///  - ResourceId
        ///  - ServerIp
        ///  - Port
        /// </returns> 
        [HttpGet("CancelGetGatewayRequest")]
        [HttpPost("CancelGetGatewayRequest")]
        public outputCancelGateway CancelGetGatewayRequest(GatewayRequestModel requestToCancel = null)
        {
            // A null body or blank SipCallId returns InvalidCancelInput and cancels nothing.
            try
            {
                ValidateCancelInput(requestToCancel);
            }
            catch (Exception ex)
            {
                _logger.Jalvivia().Warning("CancelGetGatewayRequest was called --> 'InvalidInput' - " + ex.Message);
                return new outputCancelGateway(GatewayCancelStatusEnum.InvalidCancelInput, _requestedVersion, ex.Message);
            }


            // Existence is checked before cancelling, only to tell in the log whether a pending
            // Get was found.
            var isCancelled = _getGatewayRequestCancellationHandlers.Exists(requestToCancel?.SipCallId) ? "(cancelled)" : "(was already ended)"; // get the number of exists prior to cancellation
            // Cancels the handler stored under this SIP call ID with the SIP-cancel reason; the
            // waiting Get sees that reason after its retry loop.
            _getGatewayRequestCancellationHandlers.TryManualCancel(requestToCancel?.SipCallId, _sipCancelledCancellationReason);



            var results = $"CancelGetGatewayRequest was called --> 'Ok';\nIN : SipCallId={requestToCancel.SipCallId}, SipUriTo={requestToCancel.SipUriTo}, SipUriFrom={requestToCancel.SipUriFrom}\nOUT: status=Ok {isCancelled}";
            _logger.Jalvivia().Information(results);

            // CancelAccepted is returned whether or not a pending request existed.
            return new outputCancelGateway(GatewayCancelStatusEnum.CancelAccepted, _requestedVersion);
        }


        /// <summary>
        /// Only SipCallId is required, since it is the sole key used to find the pending request.
        /// </summary>
        private void ValidateCancelInput(GatewayRequestModel model) 
        {
            if (model is null) { throw new ArgumentException("Input GatewayRequestModel was null."); }
            if (string.IsNullOrWhiteSpace(model.SipCallId)) { throw new ArgumentException("Input GatewayRequestModel.SipCallId was empty."); }
        }

        /// <summary>
        /// Returns a SipAttack_RoutingRuleNotMatched reply, with the dialed URI, caller, display
        /// name and call ID in its description, when the dialed URI is not whitelisted; otherwise
        /// null, meaning Get may continue.
        /// </summary>
        private OutputGetWebrtcGateway HandleSipAttack(GatewayRequestModel modelParsed)
        {
            var isRejectedByWhitelistFilter = !this._sipuriWhitelister.IsWhitelisted(modelParsed.SipUriTo, false);

            if (isRejectedByWhitelistFilter)
            {
                var results = $"SIP ATTACK towards GET; Dialed '{modelParsed.SipUriTo}' is not in whitelist. Improve blacklist-filter in OpenSip?\nCaller: '{modelParsed.SipUriFrom}'\nDisplayname: '{modelParsed.DisplayName}'\nSipCallId: '{modelParsed.SipCallId}'";
                return new OutputGetWebrtcGateway(GatewayGetStatusEnum.SipAttack_RoutingRuleNotMatched, _requestedVersion, results);
            }
            return null;
        }


        /// <summary>
        /// Looks up provisioned calls by the washed dialed URI, picks the most likely one, and
        /// writes a rejection row before returning null when none is found.
        /// </summary>
        private async Task<GatewayCall> FindProvisionedCall(GatewayRequestModelWithWashedFields model, DateTimeOffset intiated)
        {
            // This repository call is not awaited; it returns the list directly.
            var preprovisionedCalls = _connectrepository.FindProvisionedCallsFromDialedSipuri(model.WashedSipUriTo);

            var preprovisionedcall = SelectMostLikelyProvisionedCall(preprovisionedCalls);

            if (preprovisionedcall is null) { await _gatewaycallactivityHelper.REJECT_provisionedCallNotFound(model, intiated); }
            return preprovisionedcall;
        }




    }
}
