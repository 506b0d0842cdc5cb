/*
 * Polls a video endpoint over HTTP for its status and configuration XML and for its active macros,
 * flattens selected values into a string-keyed status map, and stores that map through the status
 * repository. UpdateStatusValues is the main path. It resolves the endpoint's address, calls
 * GetStatus, which fetches the status and then the configuration document through
 * GetStatusDocument, and, when macros are enabled, calls GetBookingMacroNames and sorts each
 * returned macro into a status key with AddMacroStatus. GetEndpointStatusValues returns stored
 * values first and polls the device only when none exist. The XML readers handle two layouts, one
 * with a root default namespace and one without, and every key goes in with Dictionary.Add, so
 * each key may be added only once per result.
 */
using Microsoft.Extensions.Logging;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Database.Repositories;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using System.Xml.XPath;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using System;
using System.IO;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.SMS.Library.EndpointMacros;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Keys;

namespace DorviLia.SMS.Library
{
	/// <summary>
	/// Status manager for the C_series and IX endpoint types; GetStatus and GetEndpointStatusValues
	/// throw for any other type.
	/// </summary>
	public class CiscoEndpointStatusManager : IEndpointStatusManager
	{
		private readonly ILogger<CiscoEndpointStatusManager> _logger;
		private readonly ApplicationSettings _appSettings;
		/// <summary>
		/// Serves as the cache read by GetEndpointStatusValues and as the store written by
		/// UpdateStatusValues, keyed by VideoSystemId.
		/// </summary>
		private readonly IEndpointStatusRepository _endpointStatusRepository;
		/// <summary>
		/// Supplies the endpoint's IP address, which UpdateStatusValues and GetBookingMacroNames
		/// each look up before building request URLs.
		/// </summary>
		private readonly EndpointRepository _endpointRepository;
		private readonly IMacroFactory _macroFactory;
		private readonly EndpointMacroHelper _endpointMacroHelper;
		/// <summary>
		/// Performs the GET for the status and configuration documents and the POST of the macro
		/// query command.
		/// </summary>
		private readonly EndpointHttpClientHelper _endpointHttpClientHelper;

		public CiscoEndpointStatusManager(ILogger<CiscoEndpointStatusManager> logger, ApplicationSettings appSettings, IEndpointStatusRepository endpointStatusRepository, EndpointRepository endpointRepository, IMacroFactory macroFactory, EndpointMacroHelper endpointMacroHelper, EndpointHttpClientHelper endpointHttpClientHelper)
		{
			_logger = logger;
			_appSettings = appSettings;
			_endpointStatusRepository = endpointStatusRepository;
			_endpointRepository = endpointRepository;
			_macroFactory = macroFactory;
			_endpointMacroHelper = endpointMacroHelper;
			_endpointHttpClientHelper = endpointHttpClientHelper;
		}

		/// <summary>
		/// A new list on each call, used as the type guard in GetStatus and
		/// GetEndpointStatusValues.
		/// </summary>
		public List<EndpointType> GetSupportedEndpointTypes()
		{
			return new List<EndpointType> { EndpointType.C_series, EndpointType.IX };
		}

		/// <summary>
		/// Returns true only when the macro kind is enabled, the macro's name matches that kind's
		/// prefix according to the helper, and the status key was still free. A disabled kind
		/// returns false before deserialising, so the caller goes on to the next kind. Example:
		/// with two active booking macros A then B, A is stored under the booking key. For B,
		/// TryAdd fails, a warning is logged and false is returned, so the caller goes on to test B
		/// against the later kinds.
		/// </summary>
		private bool AddMacroStatus(bool macroEnabledInSuite, string serialisedMacro, IEndpointMacro macroToCompare, EndpointStatusCheckResults statusCheckResults, string statusKey, string uniqueId)
		{
			if(!macroEnabledInSuite)
			{
				return false;
			}
			// Only Name is used for matching; the value stored is the original serialised string,
			// not the deserialised object.
			var keyMacro = serialisedMacro.Deserialize<CiscoEndpointMacro>();

			if(_endpointMacroHelper.MacroIsOfType(macroToCompare.MacroPrefix, keyMacro.Name))
			{
				// TryAdd keeps the first macro stored under a key and leaves later ones out.
				if(!statusCheckResults.StatusValues.TryAdd(statusKey, serialisedMacro))
				{
					_logger.JalviviaWarning("Multiple active macros on endpoint " + uniqueId);
					return false;
				}else{
					return true;
				}
			}else{
				return false;
			}
		}

		/// <summary>
		/// Returns null, with no device request and no repository write, when no IP address is
		/// found. Otherwise the map from GetStatus, extended with macro keys, is written under
		/// VideoSystemId and returned.
		/// </summary>
		public async Task<EndpointStatusCheckResults?> UpdateStatusValues(EndpointHardware endpoint, CancellationToken cancellationToken = default)
		{
			// Must run before GetStatus, because GetStatusDocument builds its URLs from
			// endpoint.SystemIPAddress.
			endpoint.SystemIPAddress = _endpointRepository.GetVideoSystemIpAddress(endpoint);
			if(string.IsNullOrEmpty(endpoint.SystemIPAddress))
			{
				return null;
			}
			// Connection and authorisation failures come back as flags in the result rather than
			// as exceptions; an unsupported endpoint type throws here.
			var statusCheckResults = await GetStatus(endpoint);
			// The macro query is sent only when the endpoint has macros enabled, so endpoints
			// without macros get no macro keys at all.
			if(endpoint.VideosystemMacros.HasMacros)
			{
				var result = await GetBookingMacroNames(endpoint, cancellationToken);
				// These flags record which macro keys received a value, so that enabled kinds with
				// no active macro get an empty entry further down.
				bool foundBookingMacro = false;
				bool foundAutodialMacro = false;
				bool foundConnectControlMacro = false;
				bool foundJoinByIdMacro = false;
				bool foundJoinByIdPwdMacro = false;
				bool foundDualScreensMacro = false;

				if(result.Count > 0)
				{
					foreach(var serialisedMacro in result)
					{

						// The else-if chain gives each macro to the first kind that accepts it, in
						// this fixed order: booking, autodial, connect control, join by id, join
						// by id with password, dual screens.
						if(AddMacroStatus(endpoint.VideosystemMacros.InRoomBooking, serialisedMacro, _macroFactory.GetMacro(MacroType.InRoomBooking), statusCheckResults, EndpointStatusKeys.BookingMacro, endpoint.WebexDeviceId))
						{
							foundBookingMacro = true;
						}else if(AddMacroStatus(endpoint.VideosystemMacros.AutoDial, serialisedMacro, _macroFactory.GetMacro(MacroType.AutoDial), statusCheckResults, EndpointStatusKeys.AutodialMacro, endpoint.WebexDeviceId))
						{
							foundAutodialMacro = true;
						}else if(AddMacroStatus(endpoint.VideosystemMacros.ConnectControl, serialisedMacro, _macroFactory.GetMacro(MacroType.ConnectControl), statusCheckResults, EndpointStatusKeys.ConnectControlMacro, endpoint.WebexDeviceId))
						{
							foundConnectControlMacro = true;
						}else if(AddMacroStatus(endpoint.VideosystemMacros.JoinById, serialisedMacro, _macroFactory.GetMacro(MacroType.JoinById), statusCheckResults, EndpointStatusKeys.JoinByIdMacro, endpoint.WebexDeviceId))
						{
							foundJoinByIdMacro = true;
						}else if(AddMacroStatus(endpoint.VideosystemMacros.JoinByIdPwd, serialisedMacro, _macroFactory.GetMacro(MacroType.JoinByIdPwd), statusCheckResults, EndpointStatusKeys.JoinByIdPwdMacro, endpoint.WebexDeviceId))
						{
							foundJoinByIdPwdMacro = true;
						}else if(AddMacroStatus(endpoint.VideosystemMacros.ScreenMirroring, serialisedMacro, _macroFactory.GetMacro(MacroType.DualScreens), statusCheckResults, EndpointStatusKeys.DualScreensMacro, endpoint.WebexDeviceId))
						{
							foundDualScreensMacro = true;
						}
					}
				}

				// Makes the key present whenever its kind is enabled. Example: InRoomBooking is on
				// and no booking macro came back, so the booking key is stored as "". Add cannot
				// collide here, because GetStatus adds no macro keys and a false flag means TryAdd
				// never stored this key.
				if(!foundBookingMacro && endpoint.VideosystemMacros.InRoomBooking)
				{
					statusCheckResults.StatusValues.Add(EndpointStatusKeys.BookingMacro, string.Empty);
				}
				if(!foundAutodialMacro && endpoint.VideosystemMacros.AutoDial)
				{
					statusCheckResults.StatusValues.Add(EndpointStatusKeys.AutodialMacro, string.Empty);
				}
				if(!foundConnectControlMacro && endpoint.VideosystemMacros.ConnectControl)
				{
					statusCheckResults.StatusValues.Add(EndpointStatusKeys.ConnectControlMacro, string.Empty);
				}
				if(!foundJoinByIdMacro && endpoint.VideosystemMacros.JoinById)
				{
					statusCheckResults.StatusValues.Add(EndpointStatusKeys.JoinByIdMacro, string.Empty);
				}
				if(!foundJoinByIdPwdMacro && endpoint.VideosystemMacros.JoinByIdPwd)
				{
					statusCheckResults.StatusValues.Add(EndpointStatusKeys.JoinByIdPwdMacro, string.Empty);
				}
				if(!foundDualScreensMacro && endpoint.VideosystemMacros.ScreenMirroring)
				{
					statusCheckResults.StatusValues.Add(EndpointStatusKeys.DualScreensMacro, string.Empty);
				}
			}
			
			// Runs whatever the connection outcome. After a failed request the map holds the
			// Connected and Authenticated entries plus any macro entries.
			_endpointStatusRepository.UpdateStatusValues(endpoint.VideoSystemId, statusCheckResults.StatusValues);
			return statusCheckResults;
		}

		private CiscoDocumentResult GetStatusDocument(EndpointHardware endpoint, string document)
		{
			var result = new CiscoDocumentResult();
			var protocol = endpoint.https ? "https://" : "http://";
			var url = $"{protocol}{endpoint.SystemIPAddress}/{document}.xml";
			var httpResultString = string.Empty;
			try
			{
				httpResultString = _endpointHttpClientHelper.ExecuteGet(url, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), false, (int)_appSettings.AdvancedSettings.VideosystemHttpTimeoutMillseconds.TotalMilliseconds);
			}
			catch (Exception ex)
			{
				// The failure is classified from the exception message alone: "unauthorized" in
				// any letter case, or "401", means unauthorised, and anything else means failed.
				if(ex.Message.ToLower().Contains("unauthorized") || ex.Message.Contains("401"))
				{
					result.Status = CiscoDocumentResult.RequestStatus.unauthorised;
				}else{
					result.Status = CiscoDocumentResult.RequestStatus.failed;
				}
				_logger.JalviviaWarning(ex, "Could not get status from endpoint, '" + ex.Message + "'");
				return result;
			}

			try
			{
				// Reached only when the GET did not throw. An empty or non-XML body throws inside
				// Parse and is reported as failed.
				result.Document = XDocument.Parse(httpResultString);
				result.Status = CiscoDocumentResult.RequestStatus.success;
			}catch(Exception ex)
			{
				result.Status = CiscoDocumentResult.RequestStatus.failed;
				_logger.JalviviaError(ex, "Could not parse status from endpoint");
				result.Status = CiscoDocumentResult.RequestStatus.failed;
			}

			return result;
		}

		/// <summary>
		/// Does synchronous work and wraps the result in Task.FromResult. There are three outcomes:
		/// failed sets both flags false; unauthorised sets connected true and authenticated false;
		/// success reads the values, then the configuration document, and sets both flags true.
		/// </summary>
		private Task<EndpointStatusCheckResults> GetStatus(EndpointHardware endpoint)
		{
			var result = new EndpointStatusCheckResults();
			if (!GetSupportedEndpointTypes().Contains(endpoint.EndpointType))
			{
				throw new Exception($"Using CiscoEndpointStatusManager with incorrect EndpointType: {endpoint.EndpointType}");
			}

			// The status document comes first; the configuration document is requested only after
			// the status request has succeeded.
			var statusDocumentGetResult = GetStatusDocument(endpoint, "status");

			if(statusDocumentGetResult.Status == CiscoDocumentResult.RequestStatus.failed)
			{
				result.ConnectionOK = false;
				result.AuthorisationOK = false;
				result.StatusValues.Add(EndpointStatusKeys.Connected, false.ToString());
				result.StatusValues.Add(EndpointStatusKeys.Authenticated, false.ToString());
				return Task.FromResult(result);
			}

			if(statusDocumentGetResult.Status == CiscoDocumentResult.RequestStatus.unauthorised)
			{
				result.ConnectionOK = true;
				result.AuthorisationOK = false;
				result.StatusValues.Add(EndpointStatusKeys.Connected, true.ToString());
				result.StatusValues.Add(EndpointStatusKeys.Authenticated, false.ToString());
				return Task.FromResult(result);
			}

			var responseDocument = statusDocumentGetResult.Document;

			// The root's default namespace decides the XPath form. Elements in a default namespace
			// do not match unprefixed XPath names, so a prefix is mapped to that namespace.
			var ns = responseDocument.Root.GetDefaultNamespace();

			if(ns.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
			{
				XmlNamespaceManager nsMgr = new XmlNamespaceManager(new NameTable());
				nsMgr .AddNamespace("tandberg", ns.NamespaceName);

				// A missing element is stored as an empty string rather than left out, so each of
				// these keys is always present.
				result.StatusValues.Add(EndpointStatusKeys.WebEngineOn, responseDocument.XPathSelectElement("/tandberg:Status/tandberg:WebEngine/tandberg:Features/tandberg:WebEngine", nsMgr)?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.WebRtcOn, responseDocument.XPathSelectElement("/tandberg:Status/tandberg:WebEngine/tandberg:Features/tandberg:WebRTC", nsMgr)?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.WebexDeviceId, responseDocument.XPathSelectElement("/tandberg:Status/tandberg:Webex/tandberg:DeveloperId", nsMgr)?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.WebRtcTeamsAvailable, responseDocument.XPathSelectElement("/tandberg:Status/tandberg:WebRTC/tandberg:Provider/tandberg:MicrosoftTeams/tandberg:Availability", nsMgr)?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.WebRtcGoogleMeetAvailable, responseDocument.XPathSelectElement("/tandberg:Status/tandberg:WebRTC/tandberg:Provider/tandberg:GoogleMeet/tandberg:Availability", nsMgr)?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.MicrophonesMute, responseDocument.XPathSelectElement("/tandberg:Status/tandberg:Audio/tandberg:Microphones/tandberg:Mute", nsMgr)?.Value ?? string.Empty);

				result.StatusValues.Add(EndpointStatusKeys.SoftwareVersion, responseDocument.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:Software/tandberg:Version", nsMgr)?.Value ?? string.Empty);

				// The three call keys are added here only when no Call element exists; when a call
				// is present, this method does not add them.
				if(responseDocument.XPathSelectElement("/tandberg:Status/tandberg:Call", nsMgr) == null)
				{
					result.StatusValues.Add(EndpointStatusKeys.CurrentCallUri, string.Empty);
					result.StatusValues.Add(EndpointStatusKeys.CurrentCallId, string.Empty);
					result.StatusValues.Add(EndpointStatusKeys.CurrentCallDirection, string.Empty);
				}

				// XPathSelectElement returns only the first Message, so at most one diagnostic
				// message is recorded.
				var diagnosticMessages = responseDocument.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:Diagnostics/tandberg:Message", nsMgr);
				if(diagnosticMessages != null)
				{
					result.DiagnosticMessages.Add(new EndpointStatusCheckResults.EndpointDiagnosticMessage
					{
						Description = diagnosticMessages.XPathSelectElement("tandberg:Description", nsMgr)?.Value ?? string.Empty,
						Level = diagnosticMessages.XPathSelectElement("tandberg:Level", nsMgr)?.Value ?? string.Empty,
						References = diagnosticMessages.XPathSelectElement("tandberg:References", nsMgr)?.Value ?? string.Empty,
						Type = diagnosticMessages.XPathSelectElement("tandberg:Type", nsMgr)?.Value ?? string.Empty
					});
				}

				var sipRegistration = responseDocument.XPathSelectElement("/tandberg:Status/tandberg:SIP/tandberg:Registration/tandberg:Status", nsMgr);
				var gkRegistration = responseDocument.XPathSelectElement("/tandberg:Status/tandberg:H323/tandberg:Gatekeeper/tandberg:Status", nsMgr);

				// Stored as "True" only when the value equals "registered" in any letter case; any
				// other value, or a missing element, stores an empty string.
				if (sipRegistration != null && !string.IsNullOrEmpty(sipRegistration.Value) && sipRegistration.Value.ToLower() == "registered")
				{
					result.StatusValues.Add(EndpointStatusKeys.SipRegistration, "True");
				}
				else
				{
					result.StatusValues.Add(EndpointStatusKeys.SipRegistration, string.Empty);
				}

				if (gkRegistration != null && !string.IsNullOrEmpty(gkRegistration.Value) && gkRegistration.Value.ToLower() == "registered")
				{
					result.StatusValues.Add(EndpointStatusKeys.H323Registration, "True");
				}
				else
				{
					result.StatusValues.Add(EndpointStatusKeys.H323Registration, string.Empty);
				}
			}else{
				result.StatusValues.Add(EndpointStatusKeys.WebEngineOn, responseDocument.XPathSelectElement("/Status/WebEngine/Features/WebEngine")?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.WebRtcOn, responseDocument.XPathSelectElement("/Status/WebEngine/Features/WebRTC")?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.WebexDeviceId, responseDocument.XPathSelectElement("/Status/Webex/DeveloperId")?.Value ?? string.Empty);
				// Unlike the SIP and H323 checks, this comparison is case-sensitive, and a missing
				// element gives "False" rather than an empty string.
				result.StatusValues.Add(EndpointStatusKeys.WebexRegistration, (responseDocument.XPathSelectElement("/Status/Webex/Status")?.Value == "Registered") ? "True" : "False");
				result.StatusValues.Add(EndpointStatusKeys.WebRtcTeamsAvailable, responseDocument.XPathSelectElement("/Status/WebRTC/Provider/MicrosoftTeams/Availability")?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.WebRtcGoogleMeetAvailable, responseDocument.XPathSelectElement("/Status/WebRTC/Provider/GoogleMeet/Availability")?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.MicrophonesMute, responseDocument.XPathSelectElement("/Status/Audio/Microphones/Mute")?.Value ?? string.Empty);

				result.StatusValues.Add(EndpointStatusKeys.SoftwareDisplayName, responseDocument.XPathSelectElement("/Status/SystemUnit/Software/DisplayName")?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.SoftwareVersion, responseDocument.XPathSelectElement("/Status/SystemUnit/Software/Version")?.Value ?? string.Empty);

				if(responseDocument.XPathSelectElement("/Status/Call") == null)
				{
					result.StatusValues.Add(EndpointStatusKeys.CurrentCallUri, string.Empty);
					result.StatusValues.Add(EndpointStatusKeys.CurrentCallId, string.Empty);
					result.StatusValues.Add(EndpointStatusKeys.CurrentCallDirection, string.Empty);
				}

				var diagnosticMessages = responseDocument.XPathSelectElement("/Status/Diagnostics/Message");
				if(diagnosticMessages != null)
				{
					result.DiagnosticMessages.Add(new EndpointStatusCheckResults.EndpointDiagnosticMessage
					{
						Description = diagnosticMessages.XPathSelectElement("Description")?.Value ?? string.Empty,
						Level = diagnosticMessages.XPathSelectElement("Level")?.Value ?? string.Empty,
						References = diagnosticMessages.XPathSelectElement("References")?.Value ?? string.Empty,
						Type = diagnosticMessages.XPathSelectElement("Type")?.Value ?? string.Empty
					});
				}

				var sipRegistration = responseDocument.XPathSelectElement("/Status/SIP/Registration/Status");
				var gkRegistration = responseDocument.XPathSelectElement("/Status/H323/Gatekeeper/Status");

				if (sipRegistration != null && !string.IsNullOrEmpty(sipRegistration.Value) && sipRegistration.Value.ToLower() == "registered")
				{
					result.StatusValues.Add(EndpointStatusKeys.SipRegistration, "True");
				}
				else
				{
					result.StatusValues.Add(EndpointStatusKeys.SipRegistration, string.Empty);
				}

				if (gkRegistration != null && !string.IsNullOrEmpty(gkRegistration.Value) && gkRegistration.Value.ToLower() == "registered")
				{
					result.StatusValues.Add(EndpointStatusKeys.H323Registration, "True");
				}
				else
				{
					result.StatusValues.Add(EndpointStatusKeys.H323Registration, string.Empty);
				}
			}

			// The branch below is chosen by the status document's root namespace, and that same
			// namespace is mapped for the configuration XPaths.
			var configurationDocument = GetStatusDocument(endpoint, "configuration").Document;

			if(responseDocument.Root.GetDefaultNamespace().NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
			{
				XmlNamespaceManager nsMgr = new XmlNamespaceManager(new NameTable());
				nsMgr .AddNamespace("tandberg", ns.NamespaceName);

				// The TlsVerify path differs between the layouts: it sits under Network/IEEE8021X
				// here and under HttpFeedback in the other branch.
				result.StatusValues.Add(EndpointStatusKeys.TlsVerifyOn, configurationDocument.XPathSelectElement("/tandberg:Configuration/tandberg:Network/tandberg:IEEE8021X/tandberg:TlsVerify", nsMgr)?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.PeopleCountOutOfCall, configurationDocument.XPathSelectElement("/tandberg:Configuration/tandberg:RoomAnalytics/tandberg:PeopleCountOutOfCall", nsMgr)?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.PeoplePresenceDetector, configurationDocument.XPathSelectElement("/tandberg:Configuration/tandberg:RoomAnalytics/tandberg:PeoplePresenceDetector", nsMgr)?.Value ?? string.Empty);
			}else{
				result.StatusValues.Add(EndpointStatusKeys.TlsVerifyOn, configurationDocument.XPathSelectElement("/Configuration/HttpFeedback/TlsVerify")?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.PeopleCountOutOfCall, configurationDocument.XPathSelectElement("/Configuration/RoomAnalytics/PeopleCountOutOfCall")?.Value ?? string.Empty);
				result.StatusValues.Add(EndpointStatusKeys.PeoplePresenceDetector, configurationDocument.XPathSelectElement("/Configuration/RoomAnalytics/PeoplePresenceDetector")?.Value ?? string.Empty);
			}

			// These are set last, so connected and authenticated read true only after both
			// documents have been processed.
			result.ConnectionOK = true;
			result.AuthorisationOK = true;
			result.StatusValues.Add(EndpointStatusKeys.Connected, true.ToString());
			result.StatusValues.Add(EndpointStatusKeys.Authenticated, true.ToString());

			return Task.FromResult(result);
		}

		/// <summary>
		/// Reads stored values first. It throws for an unsupported type before touching the
		/// repository, returns the stored values when any exist, and otherwise polls the device.
		/// ToDictionary throws if the repository holds two rows with the same StatusName.
		/// </summary>
		public async Task<Dictionary<string, string>> GetEndpointStatusValues(EndpointHardware endpoint, CancellationToken cancellationToken = default)
		{
			if(!GetSupportedEndpointTypes().Contains(endpoint.EndpointType))
			{
				throw new Exception($"Using CiscoEndpointStatusManager with incorrect EndpointType: {endpoint.EndpointType}");
			}

			var result = _endpointStatusRepository.GetStatusValues(endpoint.VideoSystemId).ToDictionary(x => x.StatusName, x => x.StatusValue);

			if(result != null && result.Count > 0)
			{
				return result;
			}else{
				// Falls back to an empty dictionary when UpdateStatusValues returns null because
				// no IP address was found.
				var statusCheckResults = await UpdateStatusValues(endpoint, cancellationToken);
				return statusCheckResults?.StatusValues ?? new Dictionary<string, string>();
			}
		}

		/// <summary>
		/// Holds the outcome of one document GET. Status defaults to failed, the first enum value,
		/// until it is set.
		/// </summary>
		private class CiscoDocumentResult
		{
			public enum RequestStatus
			{
				failed,
				unauthorised,
				success
			}

			public XDocument? Document { get; set; }
			public RequestStatus Status { get; set; }
		}

		/// <summary>
		/// Returns one JSON-serialised CiscoEndpointMacro, holding name and content, for each
		/// active macro whose name starts with the prefix of InRoomBooking, AutoDial,
		/// ConnectControl, JoinById or JoinByIdPwd. For SoftwareType "TC" it returns an empty list
		/// without sending a request. A non-success HTTP status also gives an empty list.
		/// </summary>
		public async Task<List<string>> GetBookingMacroNames(EndpointHardware endpoint, CancellationToken cancellationToken = default)
		{
			await Task.CompletedTask;

			var result = new List<string>();
				
			if(endpoint.SoftwareType == "TC")
			{
				return await Task.FromResult(result);
			}

			// This element is the request body: Command/Macros/Macro/Get with Content set to True,
			// POSTed as text/xml.
			var endpointResponse = new XElement("Command",
				new XElement("Macros",
					new XElement("Macro",
						new XElement("Get",
							new XElement("Content", "True")))));
			var endpointRequest = endpointResponse.ToString();
			// The address is looked up again rather than read from endpoint.SystemIPAddress, so
			// this method also works when called on its own.
			var systemIpAddress = _endpointRepository.GetVideoSystemIpAddress(endpoint);
			var protocol = endpoint.https ? "https://" : "http://";
			var path = $"{protocol}{systemIpAddress}/putxml";
			// Uses a fixed 10000 ms timeout, not the configured value used for the document GETs.
			var httpResult = _endpointHttpClientHelper.ExecutePost(path, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), endpointRequest, "text/xml", null, 10000);
			
			if(httpResult.IsSuccessStatusCode)
			{
				try
				{
					var xml = new XmlDocument();
					using(var resultReader = new StreamReader((httpResult.Content.ReadAsStream())))
					{
						string xmlResultsString = resultReader.ReadToEnd();
						
						// The body must start with '<' after leading whitespace before it is
						// loaded, so a non-XML body yields an empty list without an exception.
						if(!string.IsNullOrEmpty(xmlResultsString) && xmlResultsString.TrimStart().StartsWith("<"))
						{
							xml.LoadXml(xmlResultsString);
							var macros = xml.SelectNodes("/Command/MacroGetResult/Macro");
							for(int i = 0; i < macros.Count; i++)
							{
								var macroNode = macros[i].SelectSingleNode("Name");
								// Only a macro whose Active text is exactly "True" is kept;
								// inactive macros are skipped.
								if(macros[i].SelectSingleNode("Active").InnerText == "True")
								{
									if(macroNode.InnerText.StartsWith(_macroFactory.GetMacro(MacroType.InRoomBooking).MacroPrefix) ||
										macroNode.InnerText.StartsWith(_macroFactory.GetMacro(MacroType.AutoDial).MacroPrefix) ||
										macroNode.InnerText.StartsWith(_macroFactory.GetMacro(MacroType.ConnectControl).MacroPrefix) ||
										macroNode.InnerText.StartsWith(_macroFactory.GetMacro(MacroType.JoinById).MacroPrefix) ||
										macroNode.InnerText.StartsWith(_macroFactory.GetMacro(MacroType.JoinByIdPwd).MacroPrefix))
									{
										var macro = new CiscoEndpointMacro
										{
											Name = macroNode.InnerText,
											Content = macros[i].SelectSingleNode("Content").InnerText
										};
										// AddMacroStatus later deserialises this JSON string, and
										// the string becomes the stored status value.
										result.Add(macro.ToJson());
									}
								}
							}
						}
					}

				}catch(Exception ex)
				{
					// Macros added before the exception stay in the returned list, so a parse
					// error can give a partial result.
					_logger.JalviviaWarning(ex, "Failed with " + ex.Message + " when trying to parse endpoint XML for " + path);
				}
			}
			
			return await Task.FromResult(result);
		}

		/// <summary>
		/// Initialise method for any per-videosystem-type initialisation.
		/// </summary>
		public Task<bool> Initialise(CancellationToken cancellationToken = default)
		{
			// No setup is needed for these endpoint types, so this always reports success.
			return Task.FromResult(true);
		}
	}
}
