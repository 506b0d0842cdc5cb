/*
 * Configuration record for one video endpoint, covering credentials, addressing, Webex
 * identifiers, connectivity choices and macro options. Validation happens in two layers:
 * per-property attributes, and the cross-field rules in Validate keyed on Type, EndpointType and
 * WebexDeviceId. Static helpers turn manufacturer and endpoint codes into display names.
 * SupportsMacros relies on the same Type and EndpointType codes as VideoSystemConnectivityMapper.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Validation;
using DorviLia.SourceGenerator;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	[DebuggerDisplay("Type={Type}, EndpointType:{EndpointType}, Connected={Connected}")]
	public class VideoSystemViewModel : ValidatorBase, IValidatableObject
	{
		[SelectiveHashOrderBy]
		[JsonProperty("uniqueId")]
		[StringLength(2048), StigInputValidation]
		public string UniqueId { get; set; }

		[JsonProperty("tmsId")]
		public int? TMSId { get; set; }

		[JsonProperty("username")]
		[StringLength(2048), StigInputValidation]
		public string Username { get; set; }

		[JsonProperty("password")]
		[StringLength(2048), StigInputValidation]
		public string Password { get; set; }

		[JsonProperty("ipAddress")]
		[StringLength(2048), StigInputValidation]
		public string IPAddress { get; set; }

		[SelectiveHashIgnoreClassIfFalse]
		[JsonProperty("enabled")]
		public bool Enabled { get; set; }

		[JsonProperty("type")]
		[StringLength(2048), StigInputValidation]
		public string Type { get; set; }

		[JsonProperty("endpointType")]
		public EndpointTypes EndpointType { get; set; }

		[JsonProperty("protocol")]
		[StringLength(2048), StigInputValidation]
		public string Protocol { get; set; }

		[JsonProperty("softwareVersion")]
		[StringLength(2048), StigInputValidation]
		public string SoftwareVersion { get; set; }

		[JsonProperty("serialNumber")]
		[StringLength(2048), StigInputValidation]
		public string SerialNumber { get; set; }

		/// <summary>
		/// DialOption overlaps with ConnectivityType.
		/// VideoSystemConnectivityMapper.FromConfiguration reads DialOption first whenever it is
		/// non-empty.
		/// </summary>
		[JsonProperty("dialOption")]
		[StringLength(2048), StigInputValidation]
		public string DialOption { get; set; }

		[JsonProperty("connectivityType"), System.Text.Json.Serialization.JsonPropertyName("connectivityType")]
		public VideoSystemConnectivityType? ConnectivityType { get; set; }

		[JsonProperty("URI"), System.Text.Json.Serialization.JsonPropertyName("URI")]
		[StringLength(2048), StigInputValidation]
		[SipAddress()]
		public string URI { get; set; }

		[JsonProperty("roomId")]
		[StringLength(2048), StigInputValidation]
		public string RoomID { get; set; }

		[JsonProperty("connected")]
		public bool? Connected { get; set; }

		[JsonProperty("preferredDialOutLocation")]
		[StringLength(2048), StigInputValidation]
		public string PreferredDialOutLocation { get; set; }

		[JsonProperty("aliases")]
		[ListOfStringMaxLength(256, 256)]
		[StigInputValidation]
		public List<string> Aliases { get; set; }

		[JsonProperty("dhcpTracking")]
		public bool DhcpTracking { get; set; }

		[JsonProperty("peopleCountTracking")]
		public bool PeopleCountTracking { get; set; }

		[JsonProperty("preferSpark")]
		public bool PreferSpark { get; set; }

		[SelectiveHashIgnore]
		[JsonProperty("configurationWarnings")]
		[ListOfStringMaxLength(256, 256)]
		[StigInputValidation]
		public List<string> ConfigurationWarnings { get; set; }

		/// <summary>
		/// Starts as an empty object, so reading Capability.DHCP on a new instance gives null
		/// instead of throwing. An explicit JSON null can still replace it.
		/// </summary>
		[JsonProperty("capability")]
		public VideoSystemCapabilityViewModel Capability { get; set; } = new VideoSystemCapabilityViewModel();

		[StringLength(2048), StigInputValidation]
		[JsonProperty("webexDeviceId")]
		public string? WebexDeviceId { get; set; }

		[JsonProperty("webexWorkspaceId")]
		[StringLength(2048), StigInputValidation]
		public string? WebexWorkspaceId { get; set; }

		[JsonProperty("webexPersonId")]
		[StringLength(2048), StigInputValidation]
		public string? WebexPersonId { get; set; }

		[JsonProperty("webexDeviceName")]
		[StringLength(2048), StigInputValidation]
		public string? WebexDeviceName { get; set; }

		/// <summary>
		/// MaxLength(256) caps the list at 256 entries. The list starts empty rather than null.
		/// </summary>
		[JsonProperty("connectivityPreferences")]
		[MaxLength(256)]
		public List<ConnectivityType> ConnectivityPreferences { get; set; } = new List<ConnectivityType>();
			
		[SelectiveHashIgnore]
		[JsonProperty("connectivityOrder")]
		public VideoSystemConnectivityOrder ConnectivityOrder { get; set; }

		[JsonProperty("videosystemMacros")]
		[ValidateObject]
		public VideosystemMacros VideosystemMacros { get; set; }

		[JsonProperty("polyOptions")]
		public PolyOptions PolyOptions { get; set; }

		[StigInputValidation]
		public string? TemplateId { get; set; }

		[StigInputValidation] 
		public string CertificateId { get; set; }
		
		[StigInputValidation]
		public string MacroMeetingsAPIPassword { get; set; }

		public bool LobbyEnabled { get; set; }
		[SelectiveHashIgnore]
		public VideoSystemStatus VideoSystemStatus { get; set; }
		[SelectiveHashIgnore, StigInputValidation]
		public string? VideoSystemStatusDescription { get; set; }

		/// <summary>
		/// Hidden from both JSON serializers, so this flag exists only in memory. The caller must
		/// set it before validation to skip the Cisco credential and address requirement.
		/// </summary>
		[JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
		[SelectiveHashIgnore]
		public bool AllowMissingLocalConnectionDetails { get; set; }

		/// <summary>
		/// Unknown codes, including null, map to the marker "__NOT_FOUND__" rather than throwing.
		/// </summary>
		public static string ToVideoSystemTypesName(string x) => x switch
			{
				VideoSystemTypes.Cisco => "Cisco",
				VideoSystemTypes.Polycom=> "Poly",
				VideoSystemTypes.Other => "Other",
				_ => "__NOT_FOUND__"
			};
		
		/// <summary>
		/// Only the four CONNECT_* members return true; every other ConnectivityType returns false.
		/// </summary>
		public static bool IsConnectType(ConnectivityType connectivityType) =>
			connectivityType == Models.VideoSystem.ConnectivityType.CONNECT_TEAMS ||
			connectivityType == Models.VideoSystem.ConnectivityType.CONNECT_GOOGLE ||
			connectivityType == Models.VideoSystem.ConnectivityType.CONNECT_ZOOM ||
			connectivityType == Models.VideoSystem.ConnectivityType.CONNECT_FACETIME;

		/// <summary>
		/// PLCM displays as "Any". NotSet and any unlisted member both give "__NOT_FOUND__".
		/// </summary>
		public static string ToEndpointTypesName(EndpointTypes x) => x switch
			{
				EndpointTypes.IX => "IX",
				EndpointTypes.C_Series_TC => "TC",
				EndpointTypes.C_Series_CE => "CE",
				EndpointTypes.PLCM => "Any",
				EndpointTypes.Microsoft_Teams_Room => "MTR",
				EndpointTypes.RoomOs => "RoomOs",
				EndpointTypes.NotSet => "__NOT_FOUND__",
				_ => "__NOT_FOUND__"
			};

		/// <summary>
		/// True only for Cisco with a CE or RoomOs endpoint. For example, Cisco with C_Series_TC
		/// returns false.
		/// </summary>
		public bool SupportsMacros() =>
			Type == VideoSystemTypes.Cisco &&
			(this.EndpointType == EndpointTypes.C_Series_CE || this.EndpointType == EndpointTypes.RoomOs);

		/// <summary>
		/// Replaces the password with asterisks of the same length, so "abc" becomes "***".
		/// Password must be non-null for this call.
		/// </summary>
		public void ObfuscatePass()
		{
			Password = String.Empty.PadRight(Password.Length, '*');
		}

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			// A non-empty WebexDeviceId exempts the device from both local-address checks below.
			bool isWebexDevice = !string.IsNullOrEmpty(WebexDeviceId);

			// Credentials and local address are required only for non-Webex Cisco devices other
			// than RoomOs, unless AllowMissingLocalConnectionDetails is set. For example, Cisco
			// C_Series_CE with blank Username and Password yields two separate errors.
			if (!AllowMissingLocalConnectionDetails
				&& !isWebexDevice
				&& Type == VideoSystemTypes.Cisco
				&& this.EndpointType != EndpointTypes.RoomOs)
			{
				if (String.IsNullOrWhiteSpace(Username))
					yield return new ValidationResult("The Username field is required.", new string[] { "Username" });
				if (String.IsNullOrWhiteSpace(Password))
					yield return new ValidationResult("The Password field is required.", new string[] { "Password" });
				if (String.IsNullOrWhiteSpace(IPAddress))
					yield return new ValidationResult("The Local address field is required.", new string[] { "IPAddress" });
			}

			if (!isWebexDevice
				&& (Type != VideoSystemTypes.Polycom) && (Type != VideoSystemTypes.Other)
				&& !String.IsNullOrWhiteSpace(IPAddress)
				&& !new UrlAttribute().IsValid(IPAddress))
			{
				yield return new ValidationResult("Please enter a valid URL for Local address", new string[] { "IPAddress" });
			}
		}
	}
}
