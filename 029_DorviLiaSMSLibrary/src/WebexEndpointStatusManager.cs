/*
 * Collects live status for RoomOs endpoints from the Webex API into a key/value dictionary, adds
 * entries for the endpoint's enabled macros, and saves the result to the endpoint status
 * repository. UpdateStatusValues drives the flow: GetStatus validates the endpoint and queries the
 * device, status and configuration calls, then the macro list from GetBookingMacroNames is matched
 * against each enabled macro type. GetEndpointStatusValues serves stored values first and only
 * falls back to a live UpdateStatusValues when nothing is stored. Every outgoing Webex call is
 * preceded by a usage counter increment. Initialise reports whether the Webex wrapper is available
 * and can produce an access token.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.Webex;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library;

public class WebexEndpointStatusManager(
	ILogger<WebexEndpointStatusManager> logger,
	IEndpointStatusRepository endpointStatusRepository,
	WebexCommandWrapper webexCommandWrapper,
	IMacroFactory macroFactory,
	EndpointMacroHelper endpointMacroHelper,
	UsageTracker usageTracker) : IEndpointStatusManager
{
	private ILogger<WebexEndpointStatusManager> _logger = logger;

	private WebexCommandWrapper _webexCommandWrapper = webexCommandWrapper;

	private IMacroFactory _macroFactory = macroFactory;

	private EndpointMacroHelper _endpointMacroHelper = endpointMacroHelper;

	private UsageTracker _usageTracker = usageTracker;

	private IEndpointStatusRepository _endpointStatusRepository { get; } = endpointStatusRepository;

	public List<EndpointType> GetSupportedEndpointTypes()
	{
		return new List<EndpointType> { EndpointType.RoomOs };
	}

	/// <summary>
	/// Returns true only when this macro type is enabled, the deserialised macro's name matches the
	/// compared macro's prefix, and the status key was not already filled; a disabled type returns
	/// false before any deserialisation, so the caller moves on to its next type.
	/// </summary>
	internal bool AddMacroStatus(bool macroEnabledInSuite, string serialisedMacro, IEndpointMacro macroToCompare, EndpointStatusCheckResults statusCheckResults, string statusKey, string webexDeviceId)
	{
		if (!macroEnabledInSuite)
		{
			return false;
		}
		CiscoEndpointMacro ciscoEndpointMacro = serialisedMacro.Deserialize<CiscoEndpointMacro>();
		if (_endpointMacroHelper.MacroIsOfType(macroToCompare.MacroPrefix, ciscoEndpointMacro.Name))
		{
			// TryAdd fails when an earlier entry in the same list already matched this type. The
			// first match keeps the key, and later matches are only logged.
			if (statusCheckResults.StatusValues.TryAdd(statusKey, serialisedMacro))
			{
				return true;
			}
			_logger.JalviviaWarning("Multiple active InRoomBooking macros on endpoint " + webexDeviceId);
			return false;
		}
		return false;
	}

	public async Task<EndpointStatusCheckResults> UpdateStatusValues(EndpointHardware endpoint, CancellationToken cancellationToken = default(CancellationToken))
	{
		// GetStatus throws for an unsupported endpoint type or a missing WebexDeviceId, so nothing
		// is persisted in those cases.
		EndpointStatusCheckResults statusCheckResults = await GetStatus(endpoint, cancellationToken);
		if (endpoint.VideosystemMacros.HasMacros)
		{
			// This runs whether or not GetStatus found the device connected.
			List<string> macroNames = await GetBookingMacroNames(endpoint, cancellationToken);
			bool addedInRoomBooking = false;
			bool addedAutoDial = false;
			bool addedConnectControl = false;
			bool addedJoinById = false;
			bool addedJoinByIdPwd = false;
			bool addedDualScreens = false;
			if (macroNames.Count > 0)
			{
				// The else-if chain assigns each serialised macro to at most one key. The first
				// enabled type whose prefix matches wins. For example, with InRoomBooking
				// disabled, that check returns false at once and the same entry is tried against
				// AutoDial.
				foreach (string serialisedMacro in macroNames)
				{
					if (AddMacroStatus(endpoint.VideosystemMacros.InRoomBooking, serialisedMacro, _macroFactory.GetMacro(MacroType.InRoomBooking), statusCheckResults, EndpointStatusKeys.BookingMacro, endpoint.WebexDeviceId))
					{
						addedInRoomBooking = true;
					}
					else if (AddMacroStatus(endpoint.VideosystemMacros.AutoDial, serialisedMacro, _macroFactory.GetMacro(MacroType.AutoDial), statusCheckResults, EndpointStatusKeys.AutodialMacro, endpoint.WebexDeviceId))
					{
						addedAutoDial = true;
					}
					else if (AddMacroStatus(endpoint.VideosystemMacros.ConnectControl, serialisedMacro, _macroFactory.GetMacro(MacroType.ConnectControl), statusCheckResults, EndpointStatusKeys.ConnectControlMacro, endpoint.WebexDeviceId))
					{
						addedConnectControl = true;
					}
					else if (AddMacroStatus(endpoint.VideosystemMacros.JoinById, serialisedMacro, _macroFactory.GetMacro(MacroType.JoinById), statusCheckResults, EndpointStatusKeys.JoinByIdMacro, endpoint.WebexDeviceId))
					{
						addedJoinById = true;
					}
					else if (AddMacroStatus(endpoint.VideosystemMacros.JoinByIdPwd, serialisedMacro, _macroFactory.GetMacro(MacroType.JoinByIdPwd), statusCheckResults, EndpointStatusKeys.JoinByIdPwdMacro, endpoint.WebexDeviceId))
					{
						addedJoinByIdPwd = true;
					}
					else if (AddMacroStatus(endpoint.VideosystemMacros.ScreenMirroring, serialisedMacro, _macroFactory.GetMacro(MacroType.DualScreens), statusCheckResults, EndpointStatusKeys.DualScreensMacro, endpoint.WebexDeviceId))
					{
						addedDualScreens = true;
					}
				}
			}
			// Each enabled macro type with no matching entry gets an empty value. Enabled types
			// therefore always have a key, and an empty string marks the macro as not found on the
			// device.
			if (!addedInRoomBooking && endpoint.VideosystemMacros.InRoomBooking)
			{
				statusCheckResults.StatusValues.Add(EndpointStatusKeys.BookingMacro, string.Empty);
			}
			if (!addedAutoDial && endpoint.VideosystemMacros.AutoDial)
			{
				statusCheckResults.StatusValues.Add(EndpointStatusKeys.AutodialMacro, string.Empty);
			}
			if (!addedConnectControl && endpoint.VideosystemMacros.ConnectControl)
			{
				statusCheckResults.StatusValues.Add(EndpointStatusKeys.ConnectControlMacro, string.Empty);
			}
			if (!addedJoinById && endpoint.VideosystemMacros.JoinById)
			{
				statusCheckResults.StatusValues.Add(EndpointStatusKeys.JoinByIdMacro, string.Empty);
			}
			if (!addedJoinByIdPwd && endpoint.VideosystemMacros.JoinByIdPwd)
			{
				statusCheckResults.StatusValues.Add(EndpointStatusKeys.JoinByIdPwdMacro, string.Empty);
			}
			if (!addedDualScreens && endpoint.VideosystemMacros.ScreenMirroring)
			{
				statusCheckResults.StatusValues.Add(EndpointStatusKeys.DualScreensMacro, string.Empty);
			}
		}
		// The whole dictionary is persisted, including when ConnectionOK is false and only partial
		// values were gathered.
		_endpointStatusRepository.UpdateStatusValues(endpoint.VideoSystemId, statusCheckResults.StatusValues);
		return statusCheckResults;
	}

	/// <summary>
	/// Builds a fresh result from up to three Webex calls. It returns early after the device or
	/// status call when the endpoint is unreachable, so later keys are absent in that case.
	/// </summary>
	private async Task<EndpointStatusCheckResults> GetStatus(EndpointHardware endpoint, CancellationToken cancellationToken = default(CancellationToken))
	{
		EndpointStatusCheckResults statusCheck = new EndpointStatusCheckResults();
		if (!GetSupportedEndpointTypes().Contains(endpoint.EndpointType))
		{
			throw new Exception($"Using WebexEndpointStatusManager with incorrect EndpointType: {endpoint.EndpointType}");
		}
		if (string.IsNullOrEmpty(endpoint.WebexDeviceId))
		{
			throw new Exception("Endpoint doesn't have WebexDeviceId");
		}
		WebexCommands webexCommands = _webexCommandWrapper.webexCommands;
		// The counter is incremented before the call, so a failing or throwing request is still
		// counted.
		_usageTracker.UpdateCounter("join.apicalls.webex.getdevice", 1);
		WebexDeviceDTO deviceDto = await webexCommands.GetDevice(endpoint.WebexDeviceId, cancellationToken);
		// Display name and SIP URI are recorded even for a disconnected device. A null device
		// gives only Connected = "False".
		if (deviceDto != null)
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.DisplayName, deviceDto.DisplayName ?? string.Empty);
			statusCheck.StatusValues.Add(EndpointStatusKeys.PrimarySipUri, deviceDto.PrimarySipUrl ?? string.Empty);
		}
		if (deviceDto == null || deviceDto.ConnectionStatus == "disconnected")
		{
			statusCheck.ConnectionOK = false;
			statusCheck.StatusValues.Add(EndpointStatusKeys.Connected, false.ToString());
			return statusCheck;
		}
		_usageTracker.UpdateCounter("join.apicalls.webex.getstatus", 1);
		// A status response without a deviceId is treated the same as a disconnected device.
		WebexStatusModel statusModel = await webexCommands.GetStatus<WebexStatusModel>("*", endpoint.WebexDeviceId, cancellationToken);
		if (string.IsNullOrEmpty(statusModel?.deviceId))
		{
			statusCheck.ConnectionOK = false;
			statusCheck.StatusValues.Add(EndpointStatusKeys.Connected, false.ToString());
			return statusCheck;
		}
		// Authenticated and Connected become "True" only after a status response that carries a
		// device id.
		statusCheck.AuthorisationOK = true;
		statusCheck.StatusValues.Add(EndpointStatusKeys.Authenticated, true.ToString());
		statusCheck.ConnectionOK = true;
		statusCheck.StatusValues.Add(EndpointStatusKeys.Connected, true.ToString());
		// The WebEngine and WebRTC keys are omitted entirely when the features block is missing,
		// unlike the Teams and Google Meet keys below, which are always written.
		if (statusModel.result.WebEngine != null && statusModel.result.WebEngine.Features != null)
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.WebEngineOn, statusModel.result.WebEngine.Features.WebEngine ?? string.Empty);
			statusCheck.StatusValues.Add(EndpointStatusKeys.WebRtcOn, statusModel.result.WebEngine.Features.WebRTC ?? string.Empty);
		}
		statusCheck.StatusValues.Add(EndpointStatusKeys.WebexDeviceId, endpoint.WebexDeviceId);
		statusCheck.StatusValues.Add(EndpointStatusKeys.WebexRegistration, true.ToString());
		if (statusModel.result.SystemUnit != null)
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.SoftwareDisplayName, statusModel.result.SystemUnit?.Software?.DisplayName ?? string.Empty);
			statusCheck.StatusValues.Add(EndpointStatusKeys.SoftwareVersion, statusModel.result.SystemUnit?.Software?.Version ?? string.Empty);
		}
		// The call keys are blanked only when there are no calls; when calls exist, no call keys
		// are written here.
		if (statusModel.result.Call == null || statusModel.result.Call.Count == 0)
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.CurrentCallUri, string.Empty);
			statusCheck.StatusValues.Add(EndpointStatusKeys.CurrentCallId, string.Empty);
			statusCheck.StatusValues.Add(EndpointStatusKeys.CurrentCallDirection, string.Empty);
		}
		// Availability is stored when present; otherwise an empty string is stored, so the key
		// always exists for a connected device.
		if (statusModel.result.WebRTC != null && statusModel.result.WebRTC.Provider != null && statusModel.result.WebRTC.Provider.MicrosoftTeams != null && !string.IsNullOrEmpty(statusModel.result.WebRTC.Provider.MicrosoftTeams.Availability))
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.WebRtcTeamsAvailable, statusModel.result.WebRTC.Provider.MicrosoftTeams.Availability);
		}
		else
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.WebRtcTeamsAvailable, string.Empty);
		}
		if (statusModel.result.WebRTC != null && statusModel.result.WebRTC.Provider != null && statusModel.result.WebRTC.Provider.GoogleMeet != null && !string.IsNullOrEmpty(statusModel.result.WebRTC.Provider.GoogleMeet.Availability))
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.WebRtcGoogleMeetAvailable, statusModel.result.WebRTC.Provider.GoogleMeet.Availability);
		}
		else
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.WebRtcGoogleMeetAvailable, string.Empty);
		}
		// Diagnostics go into DiagnosticMessages rather than StatusValues, so UpdateStatusValues
		// does not pass them to the repository.
		if (statusModel.result.Diagnostics != null && statusModel.result.Diagnostics.Message != null && statusModel.result.Diagnostics.Message.Count > 0)
		{
			foreach (WebexStatusModel.DiagnosticsInformation.MessageInformation message in statusModel.result.Diagnostics.Message)
			{
				statusCheck.DiagnosticMessages.Add(new EndpointStatusCheckResults.EndpointDiagnosticMessage
				{
					Description = message.Description,
					Level = message.Level,
					References = message.References,
					Type = message.Type
				});
			}
		}
		_usageTracker.UpdateCounter("join.apicalls.webex.getdeviceconfiguration", 1);
		// TlsVerifyOn is added only when the configuration call returns a non-empty value;
		// otherwise the key is left out.
		HttpFeedbackTlsVerifyDTO httpFeedbackTlsVerifyDTO = await webexCommands.GetDeviceConfiguration<HttpFeedbackTlsVerifyDTO>(endpoint.WebexDeviceId, "HttpFeedback.TlsVerify", cancellationToken);
		if (httpFeedbackTlsVerifyDTO != null && !string.IsNullOrEmpty(httpFeedbackTlsVerifyDTO.items.HttpFeedbackTlsVerify.value))
		{
			statusCheck.StatusValues.Add(EndpointStatusKeys.TlsVerifyOn, httpFeedbackTlsVerifyDTO.items.HttpFeedbackTlsVerify.value);
		}
		return statusCheck;
	}

	/// <summary>
	/// The endpoint type is checked here as well, because the stored-value path returns without
	/// reaching GetStatus.
	/// </summary>
	public async Task<Dictionary<string, string>> GetEndpointStatusValues(EndpointHardware endpoint, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!GetSupportedEndpointTypes().Contains(endpoint.EndpointType))
		{
			throw new Exception($"Using WebexEndpointStatusManager with incorrect EndpointType: {endpoint.EndpointType}");
		}
		// Stored rows are keyed by StatusName. ToDictionary throws if two rows share a name.
		Dictionary<string, string> endpointStatusDict = _endpointStatusRepository.GetStatusValues(endpoint.VideoSystemId).ToDictionary((Appliance.Core.Library.Models.Core.EndpointStatusRow x) => x.StatusName, (Appliance.Core.Library.Models.Core.EndpointStatusRow x) => x.StatusValue);
		// Any stored values are returned without contacting Webex. Only an empty store triggers a
		// live refresh, which also saves its result.
		if (endpointStatusDict != null && endpointStatusDict.Count > 0)
		{
			return endpointStatusDict;
		}
		return (await UpdateStatusValues(endpoint, cancellationToken)).StatusValues;
	}

	/// <summary>
	/// Returns the device's macro entries as strings, which UpdateStatusValues deserialises. There,
	/// this call runs only after GetStatus has checked the WebexDeviceId.
	/// </summary>
	public async Task<List<string>> GetBookingMacroNames(EndpointHardware endpoint, CancellationToken cancellationToken = default(CancellationToken))
	{
		WebexCommands commands = _webexCommandWrapper.webexCommands;
		_usageTracker.UpdateCounter("join.apicalls.webex.getmacronames", 1);
		return await commands.GetMacroNames(endpoint.WebexDeviceId, cancellationToken);
	}

	/// <summary>
	/// The access token is requested only when the wrapper reports Webex as available. The result
	/// is true only if that flag is set and a non-empty token string comes back.
	/// </summary>
	public async Task<bool> Initialise(CancellationToken cancellationToken = default(CancellationToken))
	{
		WebexCommands commands = _webexCommandWrapper.webexCommands;
		bool available = _webexCommandWrapper.IsWebexAvailable;
		if (available)
		{
			available = !string.IsNullOrEmpty(await commands.GetAccessTokenString(cancellationToken));
		}
		return available;
	}
}
