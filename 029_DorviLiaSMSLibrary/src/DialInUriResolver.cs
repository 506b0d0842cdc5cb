/*
 * Works out the URI an endpoint dials for a meeting. For gateway-type connectivity with a
 * participant gateway ID, it loads that gateway's URI and adjusts it for the dual-screen and SIP
 * B2BUA settings. For interop with no default URI, it generates a cross-tenant URI when a tenant
 * domain is configured; in every other case the default URI is returned unchanged.
 */
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.SMS.Library.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Helpers.Text;

namespace DorviLia.SMS.Library;

public class DialInUriResolver
{
    private readonly ApplicationSettings _applicationSettings;
    private readonly IProvisionedGatewayRepository _provisionedGatewayRepository;

    public DialInUriResolver(ApplicationSettings applicationSettings, IProvisionedGatewayRepository provisionedGatewayRepository)
    {
        _applicationSettings = applicationSettings;
        _provisionedGatewayRepository = provisionedGatewayRepository;
    }

    /// <summary>
    /// Synchronous overload for non-async callers.
    /// </summary>
    public string Resolve(string defaultUri, ConnectivityType connectivityOption, EndpointHardware endpoint, ScheduledParticipant participant, ScheduledMeeting meeting)
    {
        // Blocks the caller until the gateway lookup finishes.
        return ResolveAsync(defaultUri, connectivityOption, endpoint, participant, meeting).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Resolves the URI the endpoint dials to join the meeting.
    /// </summary>
    public async Task<string> ResolveAsync(string defaultUri, ConnectivityType connectivityOption, EndpointHardware endpoint, ScheduledParticipant participant, ScheduledMeeting meeting)
    {
        var dialInUri = defaultUri;
        // participant may be null; the null-conditional then routes that case to the fallback
        // branches instead of throwing.
        if (VideoSystemViewModel.IsConnectType(connectivityOption) && !string.IsNullOrEmpty(participant?.GatewayId))
        {
            ProvisionedGateway provisionedGateway = await _provisionedGatewayRepository.GetAsync(participant.GatewayId);
            dialInUri = provisionedGateway.Uri;
            // Dual-screen is applied before the domain rewrite, so the rewrite sees the URI with
            // any dual-screen change already in place.
            dialInUri = UriHelper.AddDualScreenToUriIfEnabled(dialInUri, endpoint.VideosystemMacros.ConnectDualScreenFeature, endpoint.VideosystemMacros.ConnectAlwaysDualScreenFeature);            
	        dialInUri = UriHelper.ReplaceDomainInUriIfSipB2BUAEnabled(dialInUri, _applicationSettings.AdvancedSettings.SipB2BUserAgentDomain, _applicationSettings.AdvancedSettings.IsSipB2BUserAgentEnabled(endpoint.RoomAddress, endpoint.VideosystemMacros.SipB2BUserAgent));            

        }
        else if (string.IsNullOrEmpty(dialInUri) &&
                 connectivityOption == ConnectivityType.CloudVideoInteropNative &&
                 !string.IsNullOrEmpty(_applicationSettings.AdvancedSettings.CVICrossTenantDomain))
        {
            // Can still be null, for example when the meeting is not Teams-type or has no meeting
            // ID or password.
            dialInUri = CVICrossTenantUriHelper.GenerateUri(meeting, _applicationSettings.AdvancedSettings.CVICrossTenantDomain);
        }

        return dialInUri;
    }
}
