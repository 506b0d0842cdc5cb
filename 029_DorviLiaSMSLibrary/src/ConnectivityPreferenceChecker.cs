/*
 * Chooses how an endpoint joins a scheduled meeting by walking the endpoint's ordered connectivity
 * preferences and returning the first one that is available, or None. Status values are read once
 * per call from a status manager chosen for the endpoint and reused for every preference. Interop
 * is accepted when the meeting has a URI or qualifies for a generated cross-tenant one. WebRTC
 * needs both meeting support and endpoint status, and gateway-based types need the compatibility
 * checker to approve plus a valid license with the FC option.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
    public class ConnectivityPreferenceChecker : IConnectivityPreferenceChecker
    {
        private readonly ILogger<ConnectivityPreferenceChecker> _logger;
        private readonly ApplicationSettings _applicationSettings;
        private readonly IEndpointStatusManagerFactory _endpointStatusManagerFactory;
        private readonly IVideoSystemCompatibilityChecker _videoSystemCompatibilityChecker;
        private readonly ILicenseReader _licenseReader;

        public ConnectivityPreferenceChecker(
            ILogger<ConnectivityPreferenceChecker> logger,
            ApplicationSettings applicationSettings,
            IEndpointStatusManagerFactory endpointStatusManagerFactory,
            IVideoSystemCompatibilityChecker videoSystemCompatibilityChecker,
            ILicenseReader licenseReader)
        {
            _logger = logger;
            _applicationSettings = applicationSettings;
            _endpointStatusManagerFactory = endpointStatusManagerFactory;
            _videoSystemCompatibilityChecker = videoSystemCompatibilityChecker;
            _licenseReader = licenseReader;
        }

        public async Task<ConnectivityType> GetFirstAvailablePreferenceAsync(EndpointHardware endpoint, ScheduledMeeting meeting)
        {
            IEndpointStatusManager? endpointStatusManager = _endpointStatusManagerFactory.GetEndpointStatusManager(endpoint);

			// Stays empty when the endpoint has no status manager, which makes the WebRTC check
			// return false instead of throwing.
			var endpointStatusValues = new Dictionary<string, string>();
            if (endpointStatusManager != null)
            {
                endpointStatusValues = await endpointStatusManager.GetEndpointStatusValues(endpoint, CancellationToken.None);
            }

            return await GetFirstAvailablePreference(endpoint, meeting, endpointStatusValues);
        }

        /// <summary>
        /// Synchronous wrapper around <see cref="GetFirstAvailablePreferenceAsync"/>.
        /// </summary>
        public ConnectivityType GetFirstAvailablePreference(EndpointHardware endpoint, ScheduledMeeting meeting)
        {
            // Blocks the calling thread until the status query and all checks finish.
            return GetFirstAvailablePreferenceAsync(endpoint, meeting).GetAwaiter().GetResult();
        }

        private async Task<ConnectivityType> GetFirstAvailablePreference(EndpointHardware endpoint, ScheduledMeeting meeting, Dictionary<string, string> endpointStatusValues)
        {
            // List order is priority: the first preference that IsAvailable does not map to None
            // wins, even if later ones would also work, and an empty list returns None.
            foreach (ConnectivityType connectivityType in endpoint.ConnectivityPreferences)
            {
                ConnectivityType result = await IsAvailable(connectivityType, endpoint, meeting, endpointStatusValues);

                if (result != ConnectivityType.None)
                {
                    return result;
                }
            }

            return ConnectivityType.None;
        }

        private async Task<ConnectivityType> IsAvailable(ConnectivityType connectivityType, EndpointHardware endpoint, ScheduledMeeting meeting, Dictionary<string, string> endpointStatusValues)
        {
            // Interop counts as available when the meeting already has a URI or when a
            // cross-tenant URI can be generated for it; both paths return the same type.
            if (connectivityType == ConnectivityType.CloudVideoInteropNative && IsCVIAvailable(meeting))
            {
                return ConnectivityType.CloudVideoInteropNative;
            }

            if (connectivityType == ConnectivityType.CloudVideoInteropNative && IsCVICrossTenantAvailable(meeting))
            {
                return ConnectivityType.CloudVideoInteropNative;
            }
            
            if(connectivityType == ConnectivityType.WebRTC && IsWebRTCAvailable(meeting, endpoint, endpointStatusValues))
            {
                return ConnectivityType.WebRTC;
            }
            
            // Any type not matched above falls through to here, and only types that IsConnectType
            // accepts go on to the gateway and license check.
            bool isConnectType = VideoSystemViewModel.IsConnectType(connectivityType);
            if(isConnectType)
            {
                isConnectType = await this.IsCONNECTAvailable(meeting, connectivityType);
            }
            if(isConnectType)
            {
                return connectivityType;
            }
            
            return ConnectivityType.None;
        }

		internal bool IsCVIAvailable(ScheduledMeeting meeting)
        {
            return !string.IsNullOrEmpty(meeting.URI);
        }

		internal bool IsCVICrossTenantAvailable(ScheduledMeeting meeting)
		{
			// Tests the meeting-type and domain conditions that the cross-tenant URI helper needs;
			// the meeting ID and password are only checked later, when the URI is generated.
			return string.IsNullOrEmpty(meeting.URI)
				&& ConnectMeetingTypeIdentifier.IsTeamsMeeting(meeting.BasicMeetingType)
				&& !string.IsNullOrEmpty(_applicationSettings.AdvancedSettings.CVICrossTenantDomain);
		}
		
		internal bool IsWebRTCAvailable(ScheduledMeeting meeting, EndpointHardware endpoint, Dictionary<string, string> endpointStatusValues)
		{
			if (string.IsNullOrEmpty(meeting.URL))
			{
				return false;
			}

			if (endpointStatusValues.Count == 0)
			{
				_logger.JalviviaDebug($"Can't check if endpoint {endpoint.SystemIPAddress} is WebRTC capable as we have no status values");
				return false;
			}

            // Each flag needs its key present with a value that matches after ToLower, so "On" or
            // "ON" counts but "enabled" does not.
            bool isWebrtcOn = endpointStatusValues.Any(s => s.Key == EndpointStatusKeys.WebRtcOn && !string.IsNullOrEmpty(s.Value) && s.Value.ToLower() == "on");
            bool isWebrtcTeamsAvailable = endpointStatusValues.Any(s => s.Key == EndpointStatusKeys.WebRtcTeamsAvailable && !string.IsNullOrEmpty(s.Value) && s.Value.ToLower() == "available");
            bool isWebrtcGoogleMeetAvailable = endpointStatusValues.Any(s => s.Key == EndpointStatusKeys.WebRtcGoogleMeetAvailable && !string.IsNullOrEmpty(s.Value) && s.Value.ToLower() == "available");

            // Because && binds tighter than ||, this reads: WebRTC is on, and either a Teams-type
            // meeting with Teams available or a Google Meet meeting with Google Meet available.
            return isWebrtcOn && (ConnectMeetingTypeIdentifier.IsTeamsMeeting(meeting.BasicMeetingType) && isWebrtcTeamsAvailable || meeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.GoogleMeet && isWebrtcGoogleMeetAvailable);
        }

        internal async Task<bool> IsCONNECTAvailable(ScheduledMeeting meeting, ConnectivityType connectivityType)
        {
            // The gateway check runs first, so the license is only read for meetings a gateway
            // could serve.
            bool isConnectAvailable = _videoSystemCompatibilityChecker.CanUseGateway(meeting.URL, meeting.BasicMeetingType, connectivityType);
            if (isConnectAvailable)
            {
                isConnectAvailable = await this.HasLicenseWithFcOption();
            }

            return isConnectAvailable;
        }
        
        internal async Task<bool> HasLicenseWithFcOption()
        {
            DorviLia.DalroTra.Models.DorviLiaLicense? license = await _licenseReader.GetCurrentLicenseAsync();
            // A valid license without the FC option still blocks every gateway-based type.
            return _licenseReader.IsValid(license) && _licenseReader.HasFCOption(license);
        }
    }
}
