/*
 * Builds the content that tells a gateway how to join a call, combining tenant settings, the
 * tenant's theme and per-call input. CreateAsync reads cached tenant settings whose keys start
 * with "gatewayconfig." and strips that prefix to form the environment-variable map. It then adds
 * or overwrites fixed keys taken from the call input and the theme lookup. The theme lookup is the
 * only awaited step and the only one whose failure is caught. The finished map, along with the
 * call activity's meeting, SIP and certificate details, is copied into one CreateGatewayContent.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library.Services;
using DorviLia.FC.ResourceManagerAPI.Models;

namespace DorviLia.FC.ResourceManagerAPI.Helpers;

public class GatewayContentFactory : IGatewayContentFactory
{
    private readonly IThemeRepository _themeRepository;
    private readonly ITenantSettingsCachingService _tenantSettingsCachingService;
    private readonly ILogger<GatewayContentFactory> _logger;

    public GatewayContentFactory(
            IThemeRepository themeRepository,
            ITenantSettingsCachingService tenantSettingsCachingService,
            ILogger<GatewayContentFactory> logger)
    {
        _themeRepository = themeRepository;
        _tenantSettingsCachingService = tenantSettingsCachingService;
        _logger = logger;
    }
       
   
    public async Task<CreateGatewayContent> CreateAsync(GatewayContentFactoryInput input)
    {                                                             
        var tenantSettings = _tenantSettingsCachingService.GetSettingsByPrefix(input.GatewayCallActivity.TenantId, "gatewayconfig.");
        // The prefix is cut off so the gateway sees the bare name; for example a setting
        // "gatewayconfig.FOO" becomes the variable "FOO".
        var gatewayEnvironmentVariables = tenantSettings.ToDictionary(
            setting => setting.Key[ "gatewayconfig.".Length..], 
            setting => setting.Value);
       
        // Starts false so that a missing theme, a theme without the value, or a failed lookup all
        // leave the dialog off.
        bool showConnectingDialog = false;

        try
        {
            QuickConnectTheme? quickConnectTheme = await _themeRepository.FetchByTenantId(input.GatewayCallActivity.TenantId!);
            showConnectingDialog = quickConnectTheme?.ShowConnectingDialog ?? false;
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed so the gateway content is still built with the
            // dialog turned off.
            _logger.JalviviaWarning(ex, $"Failed to load connecting dialog setting for tenant '{input.GatewayCallActivity.TenantId}'. Defaulting to false.");
        }
       
        
        // These keys are assigned after the tenant settings were copied, so for these names the
        // per-call values replace any tenant setting with the same stripped name. Booleans are
        // written with bool.ToString, giving "True" or "False".
        gatewayEnvironmentVariables["LIVE_CAPTIONS_ENABLED"] = input.LiveCaptionsEnabled.ToString();
        gatewayEnvironmentVariables["DUAL_SCREEN_ALWAYS"] = input.ConnectUriDetails.CallOptions.DualScreenAlways.ToString();
        gatewayEnvironmentVariables["SHOW_CONNECTING_DIALOG"] = showConnectingDialog.ToString();
        gatewayEnvironmentVariables["DOM_SNAP_SHOTTING"] = input.ConnectUriDetails.CallOptions.DomSnapShotting.ToString();
        gatewayEnvironmentVariables["IS_QUICK_CONNECT"] = input.IsQuickConnectCall.ToString();
        // Assumes QuickConnectInfo is present on the connect details; the next line reads it again
        // without a check.
        gatewayEnvironmentVariables["QUICK_CONNECT_IDENTIFIER"] = input.ConnectUriDetails.QuickConnectInfo!.QuickConnectIdentifier;
        gatewayEnvironmentVariables["IS_STATIC_MEETING"] = input.ConnectUriDetails.QuickConnectInfo.IsStaticMeeting.ToString();
        
        gatewayEnvironmentVariables["CALLER_DEVICE_VENDOR"] = input.CallerDeviceVendor;
        gatewayEnvironmentVariables["CALLER_SUPPORTS_SIP_REFER"] = input.CallerSupportsSipRefer.ToString();

        if (input.ConnectUriDetails.CallOptions.TurnOffSplashScreen)
        {
            // Set only when the splash screen is turned off; otherwise any tenant-provided value
            // for this key stays as loaded.
            gatewayEnvironmentVariables["SKY_MS_HOLDING_SCREEN_TIMER"] = "0";
        }


        return new CreateGatewayContent
        {
            DisplayName = input.GatewayCallActivity.EndpointDisplayName,
            SecondScreenDisplayName = input.ConnectUriDetails.CallOptions.DualScreen ? DisplayNameHelper.CreateSecondScreenDisplayName(input.GatewayCallActivity.EndpointDisplayName!) : null,
            SIPCallId = input.GatewayCallActivity.SessionId,
            FromURI = input.GatewayCallActivity.Caller!,
            ToURI = input.GatewayCallActivity.DialedUri!,
            Url = input.GatewayCallActivity.MeetingURL!,
            MeetingId = input.GatewayCallActivity.MeetingId,
            MeetingPassword = input.GatewayCallActivity.MeetingPassword,
            Type = input.GatewayCallActivity.MeetingTypeIdentifier!,
            GatewayCallActivityId = input.GatewayCallActivity.Id!,
            GatewayCallId = input.GatewayCallActivity.GatewayCallId,
            TenantId = input.GatewayCallActivity.TenantId!,
            DualScreen = input.ConnectUriDetails!.CallOptions.DualScreen,
            DeviceCertificate = input.DeviceCert?.Certificate,
            DeviceCertificatePassword = input.DeviceCert?.CertificatePassword,
            DeviceCertificateCloudEnvironment = input.DeviceCert?.CertificateCloudEnvironment,
            LobbyCertificate = input.LobbyCert?.Certificate,
            LobbyCertificatePassword = input.LobbyCert?.CertificatePassword,
            LobbyCertificateCloudEnvironment = input.LobbyCert?.CertificateCloudEnvironment,
            GatewayEnvironmentVariables = gatewayEnvironmentVariables
        };
    }
}
