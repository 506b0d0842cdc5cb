/*
 * Holds the application's settings as one object that is serialized to JSON with Newtonsoft, and
 * answers MCU, VMR pool and notification questions from those values. Many properties carry
 * DefaultValue with DefaultValueHandling.Ignore, so they are left out of the JSON when they equal
 * that value. JsonIgnore members such as endpoints, VMRPools and AdvancedSettings are never stored
 * with the rest. The default MCU lives in the flat MCU* properties and any others live in MCUs,
 * and GetMCU, GetMCUForVmrPool and GetAllMCUs merge the two sources.
 * PopulateOneTimeVmrPoolFromExistingSettings turns the obsolete alias settings into a single pool.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using static System.Collections.Specialized.BitVector32;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.DalroTra.Client.Enums;

namespace DorviLia.SMS.Library
{
	public class ApplicationSettings
	{
		private bool _forwardedMeetingNotificationsEnabled;
		private bool _acceptedForwardedMeetingNotificationsEnabled;
		private bool _incompatibleMeetingRoomNotificationsEnabled;

		public int ConfigVersion { get; set; }

		[DefaultValue(Platforms.SynergySMS)]
		public Platforms Platform { get; set; }

		#region Database
		/// <summary>
		/// DefaultValue only tells the serializer which value to omit; it assigns nothing, and the
		/// constructor does not set these, so a new instance starts with null strings and 0 for
		/// DBPort.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("localhost")]
		[Obsolete("Use BootstrapPersistentData")]
		public string DBHostname { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(5432)]
		[Obsolete("Use BootstrapPersistentData")]
		public int DBPort { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("postgres")]
		[Obsolete("Use BootstrapPersistentData")]
		public string DBUsername { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("postgres")]
		[Obsolete("Use BootstrapPersistentData")]
		public string DBPassword { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("dorviliadb")]
		[Obsolete("Use BootstrapPersistentData")]
		public string DBName { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("")]

		public string DatabaseLocationPath { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(1)]
		public int CalendarType { get; set; }
		#endregion

		/// <summary>
		/// The calendar back ends as CalendarType (the connection type) holds them: Exchange on
		/// premises and Exchange Online are both reached over EWS, Graph and its hybrid over Graph.
		/// No connection type reads meetings from a file.
		/// </summary>
		public enum PossibleCalendarTypes
		{
			/// <summary>
			/// FILE_INPUT is the only member whose value is not taken from CalendarAPIType.
			/// </summary>
			FILE_INPUT = -1,
			/// <summary>
			/// MicrosoftExchange and ExchangeOnline share one underlying value, as do
			/// MicrosoftGraph and MicrosoftGraphHybrid, so casting a stored CalendarType to this
			/// enum cannot tell either pair apart and ToString may return either name.
			/// </summary>
			MicrosoftExchange = CalendarAPIType.EXCHANGE_EWS,
			ExchangeOnline = CalendarAPIType.EXCHANGE_EWS,
			GoogleCalendar = CalendarAPIType.GOOGLE_SERVICE_ACCOUNT,
			MicrosoftGraph = CalendarAPIType.MICROSOFT_GRAPH,
			MicrosoftGraphHybrid = CalendarAPIType.MICROSOFT_GRAPH
		}

		#region general
		public string SipDomain { get; set; }

		public string AdminContactemail { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool NotifyEndpointConnectionError { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool NotifyTimeDateProblems { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool NotifyLicenseWarnings { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool NotifySoftwareUpgrade { get; set; }
		#endregion

		#region API
		/// <summary>
		/// Example: a new instance holds 0 here, because DefaultValue sets nothing, so serializing
		/// it writes "APIPort": 0; an instance holding 443 leaves the key out entirely.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(443)]
		public int APIPort { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("0.0.0.0")]
		public string APIListeningAddress { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(false)]
		[Obsolete]
		public bool APIUsernamePasswordCheckbox { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("apiuser")]
		public string APIUsername { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("<default-api-password>")]
		public string APIPassword { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(false)]
		public bool APIEWSEmulatorEnabled { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(false)]
		public bool APIEWSEmulatorBasicAuthEnabled { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("<default-api-password>")]
		public string APIEWSEmulatorPassword { get; set; }
		#endregion

		#region calendar

		#region Google service account credentials
		public string GoogleServiceAccountFilePath { get; set; }
		public string GoogleServiceActOnBehalfOfEmail { get; set; }
		/// <summary>
		/// Kept only in memory: the file path above is saved with the settings, but this content is
		/// never written to or read from the JSON.
		/// </summary>
		[JsonIgnore]
		public string GoogleServiceAccountFileContent { get; set; }
		#endregion

		#region Google User Account OAuth 2.0 credentials
		public string GoogleUserAccountClientId { get; set; }
		public string GoogleUserAccountClientSecret { get; set; }
		public string GoogleUserAccountRefreshToken { get; set; }
		#endregion

		#region exchange on-premises (ews) server credentials
		public string EWSServiceAccountUsername { get; set; }
		public string EWSServiceAccountPassword { get; set; }
		public string EWSDomain { get; set; }
		#endregion

		#region Graph
		public string GraphClientId { get; set; }
		public string GraphTenantId { get; set; }
		public string GraphClientSecret { get; set; }
		public string MicrosoftGraphAuthUrl { get; set; }
		public string MicrosoftGraphApiUrl { get; set; }
		public string GraphActOnBehalfOfEmail { get; set; }
		#endregion



		#region EWS
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("https://outlook.office365.com/EWS/Exchange.asmx")]
		public string EWSURL { get; set; }
		#endregion



		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(180)]
		public int CalendarSyncWindowSizeDays { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(30)]
		public int CalendarSyncWindowRefreshIntervalDays { get; set; }
		#endregion

		#region TMS
		public string TMSServer { get; set; }
		public string TMSUsername { get; set; }
		public string TMSPwd { get; set; }
		#endregion

		#region MCU
		public bool enableCoExistMode { get; set; }

		public string MCUId { get; set; }
		public string MCUHostname { get; set; }
		public string MCUUsername { get; set; }
		public string MCUPassword { get; set; }
		public string MCUDefaultPexipLocation { get; set; }
		/// <summary>
		/// Holds the MCUs other than the default one, which is built from the flat MCU* properties
		/// above; an entry whose Id equals MCUId is never returned by GetMCU because the default
		/// wins.
		/// </summary>
		public List<MCUConfig> MCUs { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(10)]
		public int StartBuffer { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(10)]
		public int EndBuffer { get; set; }

		public bool DisconnectAutoDialledParticipants { get; set; }

		/// <summary>
		/// Within this class, these obsolete alias and PIN settings are read only by
		/// PopulateOneTimeVmrPoolFromExistingSettings, which copies them into a pool.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("")]
		[Obsolete("Replaced with vmrpools")]
		public string MCUAliasPrefix { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(700000)]
		[Obsolete("Replaced with vmrpools")]
		public int MCUAliasRangeStart { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(799999)]
		[Obsolete("Replaced with vmrpools")]
		public int MCUAliasRangeEnd { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("company.com")]
		[Obsolete("Replaced with vmrpools")]
		public string MCUAliasDomain { get; set; }

		/// <summary>
		/// Get-only and JsonIgnore, so the serializer never fills or writes it; whatever it holds
		/// can override the three notification flags further down.
		/// </summary>
		[JsonIgnore]
		public AdvancedSettings AdvancedSettings { get; } = new AdvancedSettings();

		public MCUType MCUType { get; set; }

		public bool ConferenceEndWarningEnabled { get; set; }
		public List<int> ConferenceEndWarningTimeIntervals { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(30)]
		public int ConferenceEndWarningDurationSeconds { get; set; }
		/// <summary>
		/// The default text has one {0} slot; for example, string.Format with 5 would give "The
		/// conference ends in 5 minute(s)".
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("The conference ends in {0} minute(s)")]
		public string ConferenceEndWarningMessage { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("The conference has ended")]
		public string ConferenceEndMessage { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("The conference has been canceled")]
		public string ConferenceCancelledMessage { get; set; }

		public string ConferenceEndWarningPexipNode { get; set; }
		public bool ConferenceEndWarningRelativeToEndBufferTime { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("Meeting Manager")]
		public string ConferenceEndWarningMeetingManagerName { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool ConferenceEndWarningModeVideoStream { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool ConferenceEndWarningModeChat { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("")]
		public string VideoSystemPasswordList { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		[Obsolete("Replaced with vmrpools")]
		public bool CreateHostPin { get; set; }
		[Obsolete("Replaced with vmrpools")]
		public bool CreateGuestPin { get; set; }
		[Obsolete("Replaced with vmrpools")]
		public bool ParticipantLabels { get; set; }

		public bool ExcludeNonVideoMeetings { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool SendDialInInfoAtStartBuffer { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(10)]
		public int SendDialInInfoXMinutesBeforeStart { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool SendDialInInfoToOrganizer { get; set; }
		public bool SendDialInInfoToInternalGuests { get; set; }
		public bool SendDialInInfoToExternalGuests { get; set; }

		public bool SendDialInInfoToOrganizerStaticVMR { get; set; }
		public bool SendDialInInfoToInternalGuestsStaticVMR { get; set; }
		public bool SendDialInInfoToExternalGuestsStaticVMR { get; set; }

		public bool SendDialInInfoToOrganizerSkype { get; set; }
		public bool SendDialInInfoToInternalGuestsSkype { get; set; }
		public bool SendDialInInfoToExternalGuestsSkype { get; set; }

		public bool SendDialInInfoToOrganizerWebex { get; set; }
		public bool SendDialInInfoToInternalGuestsWebex { get; set; }
		public bool SendDialInInfoToExternalGuestsWebex { get; set; }

		public bool SendDialInInfoToOrganizerZoom { get; set; }
		public bool SendDialInInfoToInternalGuestsZoom { get; set; }
		public bool SendDialInInfoToExternalGuestsZoom { get; set; }

		public bool SendNotificationsErrorRecurringMeeting { get; set; }

		public bool SendNotificationsNotifyOrganizerAboutInvitationsSharedFromSynergyCONTROL { get; set; }

		public bool SendNotificationsNotifyDontUnbookRoomClicked { get; set; }

		public bool InsertSkypeInviteTemplate { get; set; }
		public bool InsertCONNECTInviteTemplate { get; set; }

		public bool UpdateSendersCalendar { get; set; }

		#endregion

		#region keys for Product Join licensing
		[DefaultValue("")]
		public string JoinApiKey { get; set; }
		[DefaultValue("")]
		public string JoinProductLicense { get; set; }
		#endregion

		public string SMSProductLicense { get; set; }


		public List<string> EmailDomains { get; set; }

		/// <summary>
		/// Not persisted with the settings; PopulateOneTimeVmrPoolFromExistingSettings points each
		/// entry in this list at the pool it creates.
		/// </summary>
		[JsonIgnore]
		public virtual List<Endpoint> endpoints { get; set; }

		[JsonIgnore]
		public virtual List<Endpoint> endpointsWithoutCalendar { get; set; }

		public List<MatchingRule> matchingRules { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(0)]
		public int CheckForUpdatesEveryXMinutes { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(3)]
		public int DialoutRetryAttempts { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(30)]
		public int DialoutRetrySeconds { get; set; }

		public bool CheckForBetaVersions { get; set; }

		#region Recording
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("")]
		public string recordingResourceAccount { get; set; }

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("")]
		public string recordingPexipLocation { get; set; }

		public string RecordingRegexMatch { get; set; }
		public string RecordingRegexReplace { get; set; }
		#endregion

		#region One-time VMRs
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("")]
		public string oneTimeVMRresourcesAccount { get; set; }

		public bool CreateVMRmeetings { get; set; }
		public bool CreateVMRmeetingsOnlyWhenResoureAccountIsAdded { get; set; }
		#endregion

		#region IVR
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue("")]
		public string ivrResourceAccount { get; set; }

		public string ivrDomain { get; set; }
		#endregion


		public virtual bool emulateMode { get; set; }
		public string emulationModeURL { get; set; }

		public string ProxyServerAddress { get; set; }
		public string ProxyServerPort { get; set; }
		public string ProxyServerUsername { get; set; }
		public string ProxyServerPassword { get; set; }
		public bool ProxyServerConnectVideoSystems { get; set; }
		public bool ProxyServerConnectMCU { get; set; }
		public bool ProxyServerConnectTMS { get; set; }
		public bool ProxyServerConnectProvisioning { get; set; }
		public bool ProxyServerConnectUpgradeService { get; set; }
		public bool ProxyServerConnectResolveExternalSkypeURL { get; set; }
		public bool ProxyServerConnectExchange { get; set; }
		public bool ProxyServerConnectRecordingService { get; set; }
		public bool ProxyServerWebex { get; set; }

		public bool ForwardedMeetingNotificationsEnabled {
			get {
				var key = "join.forwardedmeetingnotifications";
				// A non-empty value under the key wins over the backing field, whatever the setter
				// last stored. Because the serializer reads this getter, an override is written to
				// the JSON and lands in the field on the next load.
				if (!string.IsNullOrEmpty(AdvancedSettings.Get(key)))
				{
					return AdvancedSettings.GetBool(key);
				}
				return _forwardedMeetingNotificationsEnabled;
			}
			set { _forwardedMeetingNotificationsEnabled = value; }
		}
		public bool AcceptedForwardedMeetingNotificationsEnabled {
			get {
				var key = "join.acceptedforwardedmeetingnotifications";
				// Same override rule as ForwardedMeetingNotificationsEnabled, using its own key.
				if (!string.IsNullOrEmpty(AdvancedSettings.Get(key)))
				{
					return AdvancedSettings.GetBool(key);
				}
				return _acceptedForwardedMeetingNotificationsEnabled;
			}
			set { _acceptedForwardedMeetingNotificationsEnabled = value; }
		}
		public bool IncompatibleMeetingRoomNotificationsEnabled {
			get {
				var key = "join.incompatiblemeetingroomnotifications";
				// Same override rule again: the AdvancedSettings entry, when non-empty, hides the
				// stored field.
				if (!string.IsNullOrEmpty(AdvancedSettings.Get(key)))
				{
					return AdvancedSettings.GetBool(key);
				}
				return _incompatibleMeetingRoomNotificationsEnabled;
			}
			set { _incompatibleMeetingRoomNotificationsEnabled = value; }
		}
		public string CdrTag { get; set; }
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(true)]
		public bool AccumulateMeetingUpdates { get; set; }


		public List<Basicmeetingtype.BasicmeetingtypeEnum> GlobalObtpExclusions { get; set; } = [];

		#region Apple FacetimeLink
		public bool DisableSensorTracking { get; set; }
		#endregion
		public bool UseFedRampWebex { get; set; }

		public string WebexClientId { get; set; }
		public string WebexClientSecret { get; set; }
		public string WebexRefreshToken { get; set; }

		[Obsolete("Not used anymore")]
		public int UnbookConditionMinimumMotionCount { get; set; }
		public bool StripMeetingHeadersForPolycomEndpoints { get; set; }
		public string CMSHostProfile { get; set; }
		public string CMSGuestProfile { get; set; }
		public string ApplianceIpAddress { get; set; }
		public virtual bool PushConfigTlsVerify { get; set; }
		public virtual bool PushConfigTlsVerifySetting { get; set; }
		public virtual bool PushConfigPhonebook { get; set; }
		public virtual string PushConfigPhonebookUrl { get; set; } = string.Empty;
		public PreferredMeetingInsert MeetingInsert { get; set; }
		public bool ConnectIsEnabled { get; set; }
		[JsonIgnore]
		public List<VMRPool> VMRPools { get; set; }
		public string JoinByIdCalendar { get; set; }

		public bool MacroButtonShowTeams { get; set; } = true;
		public bool MacroButtonShowGoogleMeet { get; set; } = true;
		public bool MacroButtonShowZoom { get; set; } = true;

		public ApplicationSettings()
		{
			// Gives each list property a non-null empty list. Under Newtonsoft's default object
			// creation handling, deserialized items are added into these existing lists rather
			// than replacing them.
			EmailDomains = [];
			endpoints = [];
			endpointsWithoutCalendar = [];
			matchingRules = [];
			ConferenceEndWarningTimeIntervals = [];
			MCUs = [];
			VMRPools = [];
		}

		/// <summary>
		/// Builds one default pool from the obsolete alias and PIN settings, points every endpoint
		/// at it and replaces VMRPools, so any pools already present are dropped. Each call makes a
		/// new Guid id, so after two calls the endpoints refer to the second pool.
		/// </summary>
		public void PopulateOneTimeVmrPoolFromExistingSettings()
		{
			//default the MCUId
			if (string.IsNullOrEmpty(MCUId))
			{
				// This must run before the pool is built, because the pool copies MCUId;
				// GetMCUForVmrPool then resolves the pool to the default MCU through GetMCU's
				// first branch.
				MCUId = "1";
			}

			var pool = new OneTimeVMRPool
			{
				Id = Guid.NewGuid().ToString(),
				Name = "One-Time VMR Pool",
				Priority = 1,
				RangeStart = MCUAliasRangeStart,
				RangeEnd = MCUAliasRangeEnd,
				Domain = MCUAliasDomain,
				Prefix = MCUAliasPrefix,
				GenerateHostPins = CreateHostPin,
				GenerateGuestPins = CreateGuestPin,
				MCUId = MCUId,
				IsDefault = true,
				ParticipantLabels = ParticipantLabels
			};

			foreach (var ep in endpoints)
			{
				ep.vmrPoolId = pool.Id;
			}

			VMRPools = [pool];
		}

		/// <summary>
		/// Decides in three steps: with CreateVMRmeetings off the answer is false; with the
		/// resource-account restriction off it is true; otherwise it is true only when the invitees
		/// include oneTimeVMRresourcesAccount.
		/// </summary>
		public bool createVMRMeetingsConditional(List<string> invitees, string meetingTitle)
		{
			if (!CreateVMRmeetings)
			{
				return false;
			}

			if (!CreateVMRmeetingsOnlyWhenResoureAccountIsAdded)
			{
				return true;
			}

			if (invitees.Contains(oneTimeVMRresourcesAccount, StringComparer.CurrentCultureIgnoreCase))
			{
				return true;
			}

			return false;
		}

		public MCUConfig GetDefaultMCU()
		{
			// Returns a new object built from the flat properties on every call, so changes to the
			// returned config do not flow back into these settings.
			return new MCUConfig()
			{
				Id = MCUId,
				Hostname = MCUHostname,
				Username = MCUUsername,
				Password = MCUPassword,
				MCUType = MCUType,
				DefaultPexipLocation = MCUDefaultPexipLocation,
				ConferenceEndWarningPexipNode = ConferenceEndWarningPexipNode
			};
		}

		/// <summary>
		/// returns the MCU config for the id specified. If the id doesn't match either the
		/// default MCU or the list of additional MCUs then an exception will be thrown
		/// </summary>
		/// <param name="mcuId"></param>
		/// <returns></returns>
		public MCUConfig GetMCU(string mcuId)
		{
			// Plain string equality, so a null mcuId matches a null MCUId and returns the default
			// MCU.
			if (mcuId == MCUId)
			{
				return GetDefaultMCU();
			}

			// Exact, case-sensitive match on Id; if several entries share an id, the first one in
			// the list is returned.
			var mcu = MCUs.FirstOrDefault(x => x.Id == mcuId);
			if (mcu == null)
			{
				throw new ArgumentException("Unknown mcu id " + mcuId);
			}

			return mcu;
		}

		public MCUConfig GetMCUForVmrPool(string vmrPoolId)
		{
			// An unknown or null pool id falls back to the default MCU; GetMCU(MCUId) always takes
			// its first branch, so it cannot throw here.
			var pool = VMRPools.FirstOrDefault(x => x.Id == vmrPoolId);
			if (pool == null)
			{
				return GetMCU(MCUId);
			}

			// Throws ArgumentException when the pool names an MCU id that is neither MCUId nor
			// found in MCUs.
			return GetMCU(pool.MCUId);
		}

		public List<MCUConfig> GetAllMCUs()
		{
			// The result lists the MCUs entries first and appends the default last. The default is
			// left out when MCUHostname is empty, even though GetMCU would still return it.
			var mcus = new List<MCUConfig>();
			// The null-conditional check means a null MCUs list yields no entries instead of
			// throwing.
			if (MCUs?.Count > 0)
			{
				mcus.AddRange(MCUs.ToList());
			}
			if (!string.IsNullOrEmpty(MCUHostname))
			{
				mcus.Add(GetDefaultMCU());
			}

			return mcus;
		}
	}
}
