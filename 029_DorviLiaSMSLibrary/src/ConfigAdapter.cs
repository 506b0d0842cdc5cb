/*
 * Turns a flat list of ConfigValue entries, each keyed by a numeric ConfigId or a ConfigIds
 * constant, into one ApplicationSettings object. ConvertToApplicationSettings is the entry point.
 * It looks up most entries with Single, so a missing or repeated id throws
 * InvalidOperationException. Entries that hold JSON go to private Populate helpers, which parse
 * them with Newtonsoft JObject or JArray and write into the same appSettings instance. Call order
 * matters: advanced settings load first because later steps read AdvancedSettings, MCUs load
 * before VMR pools because pools are filtered by MCU, and room endpoints are built before the
 * calendarless sweep that skips systems already attached to a room. The two injected helpers
 * switch on cloud-only and STIG-only behaviour in several of these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Config.Library.Utils;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using EndpointType = DorviLia.SMS.Library.Models.EndpointType;
using VideoSystem = DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.SMS.Library;

public partial class ConfigAdapter
{
    /// <summary>
    /// Read once per endpoint-building pass. When STIG mode is on, DHCP IP tracking is switched off
    /// on every video system built in that pass.
    /// </summary>
    private IStigHelper stigHelper_;
    /// <summary>
    /// Queried again at each use: the emulator override, the calendarless sweep, the per-system
    /// restrictions and the calendar-subscription override. Results are not cached here.
    /// </summary>
    private ISuiteCloudHelper suiteCloudHelper_;

    /// <summary>
    /// Only stores the helpers; nothing is validated, so a null helper shows up only at the first
    /// call that uses it.
    /// </summary>
    public ConfigAdapter(IStigHelper stigHelper, ISuiteCloudHelper suiteCloudHelper)
    {
        this.stigHelper_ = stigHelper;
        this.suiteCloudHelper_ = suiteCloudHelper;
    }

    /// <summary>
    /// Each path either returns a freshly built settings object or throws. The list must hold
    /// exactly one entry for every id read with Single. Ids 1036 and 1106 are read with Any, so
    /// they follow their own rules further down.
    /// </summary>
    public ApplicationSettings? ConvertToApplicationSettings(List<ConfigValue> configValues)
    {
        var appSettings = new ApplicationSettings();

        // The version comes from the first entry only. An empty list throws
        // InvalidOperationException here, before any other work.
        appSettings.ConfigVersion = configValues.First().ConfigVersion;
        
        // Must run first. Calendar URLs, per-alias subject options, the JoinByIdAndPwd macro split
        // and the one-time resource account pool id all read AdvancedSettings later.
        PopulateAdvancedSettings(appSettings, configValues.Single(x => x.ConfigId == 1110).Value);

        // Fills calendar credentials, CalendarType, MCUs and the Webex and PAPI flags. VMR pool
        // filtering and the overrides below depend on these values.
        PopulateServerSettings(appSettings, configValues.Single(x => x.ConfigId == 17).Value);
        // Runs after server settings, because a pool is kept only if its MCUid matches an MCU
        // already collected from entry 17.
        PopulateVMRPoolSettings(appSettings, configValues.Single(x => x.ConfigId == 1065).Value);
        // Runs after the pools and the calendar type are known, because both override rules read
        // VMRPools.Count or CalendarType.
        PopulateAdvancedSettingsOverrides(appSettings);
        // Must come before any endpoint is built. PopulateVideoSystem strips the CONNECT
        // connectivity types whenever ConnectIsEnabled is still false.
        SetConnectEnabledIfSuiteCloud(appSettings);
        
        // A null value in entry 156 leaves globalInRoomBooking null, so each video system's own
        // macro JSON is used. Any other value replaces the macros of every system with this single
        // in-room booking flag.
        ConfigValue? cfgGlobalInRoomBooking = configValues.Single(x => x.ConfigId == 156);
        bool? globalInRoomBooking = null;
        if (cfgGlobalInRoomBooking.Value != null)
        {
            globalInRoomBooking = configValues.Single(x => x.ConfigId == 156).GetValue<bool>();
        }
        // Holds a default location tag id. It is a fallback for rooms without their own tag and
        // the only tag source for the join-by-id calendar endpoint.
        var locationConfig = configValues.Single(x => x.ConfigId == 1140).GetValue<string>();
        // A null value becomes "[]", so a missing tag list gives an empty list of tags.
        var locationTags = JsonConvert.DeserializeObject<List<LocationTag>>(configValues.Single(x => x.ConfigId == 3001).Value ?? "[]");
        // Room entries come from 64, video systems from 1066 and unbooking policies from 1069.
        // Each enabled room becomes one endpoint with its matching systems attached.
        PopulateEndpoints(appSettings, configValues.Single(x => x.ConfigId == 64).Value,
                          configValues.Single(x => x.ConfigId == 1066).Value,
                          locationTags,
                          configValues.Single(x => x.ConfigId == 1069).Value,
                          globalInRoomBooking,
                          locationConfig
                         );
        // Runs after PopulateEndpoints on the same 1066 JSON, because it adds only systems that no
        // room endpoint has claimed yet.
        PopulateEndpointsWithoutCalendar(
            appSettings,
            configValues.Single(x => x.ConfigId == 1066).Value,
            globalInRoomBooking);
        PopulateMatchingRules(appSettings, configValues.Single(x => x.ConfigId == 1056).Value);
        PopulateLicenseSettings(appSettings, configValues.Single(x => x.ConfigId == 1000).Value);
        // May be empty. GetExternalUrl then falls back to the address the host resolves for
        // itself.
        appSettings.ApplianceIpAddress = configValues.Single(x => x.ConfigId == 1023).GetValue<string>();
        // Three-state setting. 0 gives both flags false, 1 gives PushConfigTlsVerify true with
        // PushConfigTlsVerifySetting false, and 2 gives both flags true.
        var tlsVerification = configValues.Single(x => x.ConfigId == 154).GetValue<int>();
        appSettings.PushConfigTlsVerify = tlsVerification > 0;
        appSettings.PushConfigTlsVerifySetting = tlsVerification == 2;
        // 0 leaves the phonebook off without resolving any address. 1 builds a plain-HTTP URL on
        // port 42006. 2 builds an HTTPS URL on the default port. Any other non-zero value turns
        // the flag on but sets no URL.
        var pushConfigPhonebook = configValues.Single(x => x.ConfigId == 155).GetValue<int>();
        appSettings.PushConfigPhonebook = pushConfigPhonebook > 0;
        if (pushConfigPhonebook != 0)
        {
            // Called only for a non-zero phonebook setting. When no address is configured and none
            // can be resolved, it throws and aborts the whole conversion.
            var externalUrl = GetExternalUrl(appSettings.ApplianceIpAddress);
            if (pushConfigPhonebook == 1)
            {
                appSettings.PushConfigPhonebookUrl = $"http://{externalUrl}:42006/phonebook";
            }
            else if (pushConfigPhonebook == 2)
            {
                appSettings.PushConfigPhonebookUrl = $"https://{externalUrl}/phonebook";
            }
        }

        // From here on, lookups mix named ConfigIds matched through IsConfigIdEqual with literal
        // numeric ids. Both forms resolve through Single and carry the same missing-entry rule.
        appSettings.AdminContactemail = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.AdminContactemail)).GetValue<string>();
        appSettings.NotifyEndpointConnectionError = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.NotifyEndpointConnectionError)).GetValue<bool>();
        appSettings.NotifyTimeDateProblems = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.NotifyTimeDateProblems)).GetValue<bool>();
        appSettings.NotifyLicenseWarnings = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.NotifyLicenseWarnings)).GetValue<bool>();
        appSettings.NotifySoftwareUpgrade = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.NotifySoftwareUpgrade)).GetValue<bool>();
        appSettings.enableCoExistMode = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.EnableCoexistMode)).GetValue<bool>();
        appSettings.APIEWSEmulatorEnabled = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.APIEWS_Emulator)).GetValue<bool>();
        appSettings.APIEWSEmulatorBasicAuthEnabled = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.APIEWS_BasicAuth)).GetValue<bool>();
        appSettings.APIEWSEmulatorPassword = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.APIEWS_Password)).GetValue<string>();
        // Must follow the reads of both emulator flags. In the cloud, an emulator without basic
        // auth is forced off, whatever entry APIEWS_Emulator says.
        if (suiteCloudHelper_.IsInSuiteCloud() && !appSettings.APIEWSEmulatorBasicAuthEnabled) {
            // Legacy workaround/override to fix issue with SUITE-6908.
            appSettings.APIEWSEmulatorEnabled = false;
        }
        appSettings.SipDomain = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.SIP_domain)).GetValue<string>();

        // PAPI:
        appSettings.APIUsername = "apiuser";
        // The API account, listening address and port are fixed here and never read from
        // configValues. The stored password is whatever EncryptionHelper.tryDecrypt returns for
        // the embedded value.
        var defaultPassword = "<ENCRYPTED_DEFAULT_API_PASSWORD>";
        appSettings.APIPassword = EncryptionHelper.tryDecrypt(defaultPassword);
        appSettings.APIListeningAddress = "localhost";
        appSettings.APIPort = 60000;

        // Both profile names go through StringCleanup.CleanString before storage, unlike most
        // other string settings here.
        appSettings.CMSHostProfile = StringCleanup.CleanString(configValues.Single(x => x.ConfigId == 100).GetValue<string>());
        appSettings.CMSGuestProfile = StringCleanup.CleanString(configValues.Single(x => x.ConfigId == 101).GetValue<string>());
        // The proxy port is kept as the raw configured string, not parsed to a number.
        appSettings.ProxyServerAddress = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.VideoSystemProxyServerAddress)).GetValue<string>();
        appSettings.ProxyServerPort = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.VideoSystemProxyServerPort)).GetValue<string>();
        appSettings.ProxyServerUsername = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.VideoSystemProxyServerUsername)).GetValue<string>();
        appSettings.ProxyServerPassword = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.VideoSystemProxyServerPassword)).GetValue<string>();
        appSettings.ProxyServerConnectVideoSystems = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ConnectVideoSystems)).GetValue<bool>();
        appSettings.ProxyServerConnectExchange = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ConnectExchangeServer)).GetValue<bool>();
        appSettings.ProxyServerConnectMCU = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ConnectPexipMCU)).GetValue<bool>();
        appSettings.ProxyServerConnectUpgradeService = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ConnectUpgradeService)).GetValue<bool>();
        // Entry 1130 is read as a whole record, so its raw Value can be tested for emptiness
        // before GetValue is called.
        var connectProvisioning = configValues.Single(x => x.ConfigId == 1130);
        if (string.IsNullOrEmpty(connectProvisioning.Value) && appSettings.ProxyServerConnectUpgradeService)
        {
            // Migration scenario, enable Connect provisioning unless explicitly set
            appSettings.ProxyServerConnectProvisioning = true;
        }
        else
        {
            // Reached when 1130 has a value, or when it is empty and the upgrade service
            // connection is off. An explicit stored false therefore wins over the migration
            // default.
            appSettings.ProxyServerConnectProvisioning = connectProvisioning.GetValue<bool>();
        }

        // One boolean entry per proxy target or notification option. Each is read directly by its
        // numeric id.
        appSettings.ProxyServerConnectResolveExternalSkypeURL = configValues.Single(x => x.ConfigId == 1032).GetValue<bool>();
        appSettings.ProxyServerConnectRecordingService = configValues.Single(x => x.ConfigId == 1112).GetValue<bool>();
        appSettings.ProxyServerWebex = configValues.Single(x => x.ConfigId == 1033).GetValue<bool>();
        appSettings.ForwardedMeetingNotificationsEnabled = configValues.Single(x => x.ConfigId == 1116).GetValue<bool>();
        appSettings.AcceptedForwardedMeetingNotificationsEnabled = configValues.Single(x => x.ConfigId == 1117).GetValue<bool>();
        appSettings.IncompatibleMeetingRoomNotificationsEnabled = configValues.Single(x => x.ConfigId == 1118).GetValue<bool>();

        // The OBTP resource account, when configured, becomes a synthetic endpoint. It is appended
        // after all room endpoints.
        var resourceaccount = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.OBTPResourceaccount)).GetValue<string>();

        if (!string.IsNullOrEmpty(resourceaccount))
        {
            appSettings.oneTimeVMRresourcesAccount = resourceaccount;
            // The pool id comes from AdvancedSettings, which is why PopulateAdvancedSettings has
            // to run before this point.
            appSettings.endpoints.Add(new Models.Endpoint() { Alias = resourceaccount, Name = resourceaccount, isOneTimeVMRresourcesAccount = true, vmrPoolId = appSettings.AdvancedSettings.OneTimeVmrResourceAccountVmrPoolId });
        }


        // The join-by-id calendar account becomes its own endpoint. Unlike rooms, it takes
        // coordinates only from the default location tag in 1140.
        var joinByIdResourceAccount = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.JoinByIdResourceAccount)).GetValue<string>();
        if (!string.IsNullOrEmpty(joinByIdResourceAccount))
        {
            var joinByIdCalendarAccountEndpoint = new Models.Endpoint() { Alias = joinByIdResourceAccount, Name = joinByIdResourceAccount, isJoinByIdCalendar = true };
            if (!string.IsNullOrEmpty(locationConfig))
            {
                // Tags are matched on uniqueId. When no tag matches, the endpoint is added without
                // coordinates.
                var defaultTag = locationTags.FirstOrDefault(x => x.uniqueId == locationConfig);
                if (defaultTag is not null)
                {
                    joinByIdCalendarAccountEndpoint.TagLatitude = defaultTag.latitude;
                    joinByIdCalendarAccountEndpoint.TagLongitude = defaultTag.longitude;
                }
            }

            appSettings.endpoints.Add(joinByIdCalendarAccountEndpoint);
        }


        appSettings.MacroButtonShowTeams = configValues.Single(x => x.ConfigId == 66).GetValue<bool>();
        appSettings.MacroButtonShowGoogleMeet = configValues.Single(x => x.ConfigId == 67).GetValue<bool>();
        appSettings.MacroButtonShowZoom = configValues.Single(x => x.ConfigId == 68).GetValue<bool>();


        // The IVR endpoint is added only when the feature flag is on and an account name is set.
        // Either condition alone adds nothing.
        var ivrEnabled = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.IvrEnabled)).GetValue<bool>();
        var ivrResourceaccount = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.IvrResourAccount)).GetValue<string>();
        if (!string.IsNullOrEmpty(ivrResourceaccount) && ivrEnabled)
        {
            appSettings.ivrResourceAccount = ivrResourceaccount;
            appSettings.endpoints.Add(new Models.Endpoint() { Alias = ivrResourceaccount, Name = ivrResourceaccount, isIVRresourcesAccount = true });
        }

        // Buffers and retry values are stored as read, with no range checks here.
        appSettings.StartBuffer = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.DefaultStartBuffer)).GetValue<int>();
        appSettings.EndBuffer = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.DefaultEndBuffer)).GetValue<int>();
        appSettings.DialoutRetryAttempts = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.DialoutRetryAttempts)).GetValue<int>();
        appSettings.DialoutRetrySeconds = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.DialoutRetrySeconds)).GetValue<int>();
        appSettings.ExcludeNonVideoMeetings = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ExcludeNonVideoMeetings)).GetValue<bool>();
        appSettings.DisconnectAutoDialledParticipants = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.DisconnectAutodialled)).GetValue<bool>();
        appSettings.ConferenceEndWarningEnabled = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ConferenceEndWarningEnabled)).GetValue<bool>();
        appSettings.ConferenceEndWarningMessage = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ConferenceEndWarningMessage)).GetValue<string>();
        appSettings.ConferenceEndMessage = configValues.Single(x => x.IsConfigIdEqual(ConfigIds.ConferenceEndMessage)).GetValue<string>();
        appSettings.ConferenceCancelledMessage = configValues.Single(x => x.ConfigId == 1047).GetValue<string>();
        appSettings.ConferenceEndWarningDurationSeconds = configValues.Single(x => x.ConfigId == 1048).GetValue<int>();
        appSettings.ConferenceEndWarningModeVideoStream = configValues.Single(x => x.ConfigId == 1049).GetValue<bool>();
        appSettings.ConferenceEndWarningModeChat = configValues.Single(x => x.ConfigId == 1050).GetValue<bool>();
        // A comma-separated list of integers, for example "10,5,1" gives [10, 5, 1]. Empty items
        // such as in "10,,5" are dropped. Int32.Parse accepts surrounding spaces but throws
        // FormatException on non-numeric text. An empty entry leaves the property at its default.
        var timeIntervals = configValues.Single(x => x.ConfigId == 1051).GetValue<string>();
        if (!string.IsNullOrEmpty(timeIntervals))
        {
            appSettings.ConferenceEndWarningTimeIntervals = timeIntervals.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => Int32.Parse(x)).ToList() ?? new List<int>();
        }

        // Only the value 2 sets this flag. Any other value leaves it at the ApplicationSettings
        // default rather than setting it false.
        if (configValues.Single(x => x.ConfigId == 1052).GetValue<int>() == 2)
        {
            appSettings.ConferenceEndWarningRelativeToEndBufferTime = true;
        }

        appSettings.ConferenceEndWarningMeetingManagerName = configValues.Single(x => x.ConfigId == 1054).GetValue<string>();
        appSettings.CreateVMRmeetingsOnlyWhenResoureAccountIsAdded = configValues.Single(x => x.ConfigId == 1057).GetValue<bool>();
        // Lower-cased, split on commas and trimmed. For example "Example.com, b.org" gives
        // ["example.com", "b.org"]. A null value gives an empty list.
        appSettings.EmailDomains = configValues.Single(x => x.ConfigId == 1068).GetValue<string>()?.ToLower().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)?.ToList() ?? new List<string>();

        appSettings.SendDialInInfoAtStartBuffer = configValues.Single(x => x.ConfigId == 1070).GetValue<bool>();
        appSettings.SendDialInInfoToInternalGuests = configValues.Single(x => x.ConfigId == 1071).GetValue<bool>();
        appSettings.SendDialInInfoToInternalGuestsSkype = configValues.Single(x => x.ConfigId == 1072).GetValue<bool>();
        appSettings.SendDialInInfoToInternalGuestsStaticVMR = configValues.Single(x => x.ConfigId == 1073).GetValue<bool>();
        appSettings.SendDialInInfoToExternalGuests = configValues.Single(x => x.ConfigId == 1074).GetValue<bool>();
        appSettings.SendDialInInfoToExternalGuestsSkype = configValues.Single(x => x.ConfigId == 1075).GetValue<bool>();
        appSettings.SendDialInInfoToExternalGuestsStaticVMR = configValues.Single(x => x.ConfigId == 1076).GetValue<bool>();
        appSettings.SendDialInInfoToOrganizer = configValues.Single(x => x.ConfigId == 1077).GetValue<bool>();
        appSettings.SendDialInInfoToOrganizerSkype = configValues.Single(x => x.ConfigId == 1078).GetValue<bool>();
        appSettings.SendDialInInfoToOrganizerStaticVMR = configValues.Single(x => x.ConfigId == 1079).GetValue<bool>();
        appSettings.SendDialInInfoXMinutesBeforeStart = configValues.Single(x => x.ConfigId == 1080).GetValue<int>();
        appSettings.UpdateSendersCalendar = configValues.Single(x => x.ConfigId == 1081).GetValue<bool>();

        // Disable meeting update accumulation if not enough VMR pools or MCUs are configured
        appSettings.AccumulateMeetingUpdates = false;
        // Entry 1082 is honoured only with more than one VMR pool and at least one MCU. With a
        // single pool, accumulation stays false even if 1082 is true.
        if (appSettings.VMRPools.Count > 1 && appSettings.GetAllMCUs().Any()) {
            appSettings.AccumulateMeetingUpdates = configValues.Single(x => x.ConfigId == 1082).GetValue<bool>();
        }

        appSettings.CalendarSyncWindowRefreshIntervalDays = configValues.Single(x => x.ConfigId == 1083).GetValue<int>();
        appSettings.CalendarSyncWindowSizeDays = configValues.Single(x => x.ConfigId == 1084).GetValue<int>();

        appSettings.InsertSkypeInviteTemplate = configValues.Single(x => x.ConfigId == 1085).GetValue<bool>();
        appSettings.InsertCONNECTInviteTemplate = configValues.Single(x => x.ConfigId == 1141).GetValue<bool>();
        appSettings.ivrDomain = configValues.Single(x => x.ConfigId == 1086).GetValue<string>();
        appSettings.StripMeetingHeadersForPolycomEndpoints = configValues.Single(x => x.ConfigId == 1087).GetValue<bool>();

        appSettings.SendDialInInfoToOrganizerWebex = configValues.Single(x => x.ConfigId == 1121).GetValue<bool>();
        appSettings.SendDialInInfoToInternalGuestsWebex = configValues.Single(x => x.ConfigId == 1122).GetValue<bool>();
        appSettings.SendDialInInfoToExternalGuestsWebex = configValues.Single(x => x.ConfigId == 1123).GetValue<bool>();

        appSettings.SendDialInInfoToOrganizerZoom = configValues.Single(x => x.ConfigId == 1124).GetValue<bool>();
        appSettings.SendDialInInfoToInternalGuestsZoom = configValues.Single(x => x.ConfigId == 1125).GetValue<bool>();
        appSettings.SendDialInInfoToExternalGuestsZoom = configValues.Single(x => x.ConfigId == 1126).GetValue<bool>();

        // Notification switches for recurring-meeting errors and organizer notices. Each is read
        // directly by its numeric id.
        appSettings.SendNotificationsErrorRecurringMeeting = configValues.Single(x => x.ConfigId == 1154).GetValue<bool>();
        appSettings.SendNotificationsNotifyOrganizerAboutInvitationsSharedFromSynergyCONTROL = configValues.Single(x => x.ConfigId == 1155).GetValue<bool>();
        appSettings.SendNotificationsNotifyDontUnbookRoomClicked = configValues.Single(x => x.ConfigId == 1156).GetValue<bool>();

        // Entry 1036 may still hold the boolean strings "true" or "false", compared
        // case-insensitively. These map to VMRPool and None. Any other value goes through GetValue
        // as a PreferredMeetingInsert.
        if (configValues.Any(x => x.ConfigId == 1036 && x.Value.ToLower() == "true"))
        {
            appSettings.MeetingInsert = PreferredMeetingInsert.VMRPool;
        }
        else if (configValues.Any(x => x.ConfigId == 1036 && x.Value.ToLower() == "false"))
        {
            appSettings.MeetingInsert = PreferredMeetingInsert.None;
        }
        else
        {
            appSettings.MeetingInsert = configValues.Single(x => x.ConfigId == 1036).GetValue<PreferredMeetingInsert>();
        }


        // Derived from MeetingInsert, so it must come after the branch above.
        appSettings.CreateVMRmeetings = appSettings.MeetingInsert == PreferredMeetingInsert.VMRPool;

        // Starts with an empty list because entry 1106 is optional. It is tested with Any, so its
        // absence does not throw the way other ids do.
        appSettings.GlobalObtpExclusions = new();
        if (configValues.Any(x => x.ConfigId == 1106))
        {
            PopulateObtpExclusions(appSettings, configValues.Single(x => x.ConfigId == 1106).Value);
        }

        return appSettings;
    }

    /// <summary>
    /// Only ever sets the flag to true. A true already set by a PAPI integration is never cleared.
    /// The SUITE_CLOUD environment variable is read with false as its default.
    /// </summary>
    private void SetConnectEnabledIfSuiteCloud(ApplicationSettings appSettings) {
        if (EnvironmentVariable.GetBool("SUITE_CLOUD", false)) {
            appSettings.ConnectIsEnabled = true;
        }
    }

    /// <summary>
    /// A configured address takes precedence. Otherwise the host's own address is resolved, and an
    /// empty result throws a plain Exception that stops the conversion.
    /// </summary>
    private string GetExternalUrl(string? applianceIpAddress) {
        var externalIpAddress = applianceIpAddress;
        if (string.IsNullOrEmpty(externalIpAddress)) {
            var autoResolvedIpAddress = NetworkHelper.GetMyIpAddress();
            if (string.IsNullOrEmpty(autoResolvedIpAddress)) {
                throw new Exception($"Invalid ip address {autoResolvedIpAddress}");
            }
            else {
                externalIpAddress = autoResolvedIpAddress;
            }
        }
        return NetworkHelper.WrapIPv6Address(externalIpAddress);
    }

    /// <summary>
    /// Every calendar entry writes the same scalar fields. With several enabled calendar
    /// integrations, the last one in array order wins. The apiIntegration array must contain code
    /// 1, otherwise nothing is written.
    /// </summary>
    private void PopulateCalendarSettings(ApplicationSettings appSettings, JObject json, GraphEnvironment? graphEnvironment = null)
    {
        if (!json["apiIntegration"].ToObject<List<int>>().Contains(1))
        {
            // skip objects which are not calendar integrations
            return;
        }

        // The raw connection type (1, 2, 3, 20, 21 or 22) is kept.
        // OverrideUseCalendarSubscriptions compares it with 22 later.
        appSettings.CalendarType = json.Value<int>("connectionType");
        appSettings.EWSURL = json.Value<string>("ewsUrl");
        appSettings.EWSDomain = json.Value<string>("ewsDomain");
        appSettings.EWSServiceAccountPassword = json.Value<string>("ewsPassword");
        appSettings.EWSServiceAccountUsername = json.Value<string>("ewsUsername");
        appSettings.GraphActOnBehalfOfEmail = json.Value<string>("graphEmail");
        appSettings.GraphClientId = json.Value<string>("graphClientId");
        appSettings.GraphTenantId = json.Value<string>("graphTenantId");
        appSettings.GraphClientSecret = json.Value<string>("graphClientSecret");
        appSettings.GoogleServiceActOnBehalfOfEmail = json.Value<string>("googleEmail");
        appSettings.GoogleServiceAccountFileContent = json.Value<string>("googleFileContents");
        appSettings.GoogleUserAccountClientId = json.Value<string>("GoogleClientId");
        appSettings.GoogleUserAccountClientSecret = json.Value<string>("GoogleClientSecret");
        appSettings.GoogleUserAccountRefreshToken = json.Value<string>("GoogleRefreshToken");
        appSettings.CheckForUpdatesEveryXMinutes = json.Value<int>("pollingInterval");

        if (graphEnvironment != null)
        {
            // The two government environments return early with fixed URLs from GraphUrlConfigs,
            // so the AdvancedSettings endpoints below are never used for them.
            switch (graphEnvironment)
            {
                case GraphEnvironment.US_GOV_L4_GRAPH:
                    appSettings.MicrosoftGraphApiUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl;
                    appSettings.MicrosoftGraphAuthUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl;
                    return;
                case GraphEnvironment.US_GOV_L5_DOD_GRAPH:
                    appSettings.MicrosoftGraphApiUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl;
                    appSettings.MicrosoftGraphAuthUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl;
                    return;
            }
        }

        // Reached for a null environment or any value the switch does not list. The URLs come from
        // the advanced settings loaded earlier.
        appSettings.MicrosoftGraphApiUrl = appSettings.AdvancedSettings.MicrosoftGraphApiEndpoint;
        appSettings.MicrosoftGraphAuthUrl = appSettings.AdvancedSettings.MicrosoftGraphAuthEndpoint;
    }

    /// <summary>
    /// Each enabled entry is dispatched on its connectionType to the calendar, MCU, Webex or PAPI
    /// helper. Unlisted types are ignored. Each helper then also checks the entry's apiIntegration
    /// codes.
    /// </summary>
    private void PopulateServerSettings(ApplicationSettings appSettings, string value)
    {
        // empty object is "[]", not null.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // The value must be a JSON array; an object such as "{}" makes JArray.Parse throw.
        foreach (var child in JArray.Parse(value))
        {
            if (!child.Value<bool>("enabled"))
            {
                continue;
            }

            switch (child.Value<int>("connectionType"))
            {
                case 1: // MS Graph
                case 2: // EWS
                case 3: // Google
                case 22: //Google User-Account
                    // Each element is cast to JObject. A non-object element throws
                    // InvalidCastException.
                    PopulateCalendarSettings(appSettings, (JObject)child);
                    break;
                case 20: // MS Graph USGovL4
                    PopulateCalendarSettings(appSettings, (JObject)child, GraphEnvironment.US_GOV_L4_GRAPH);
                    break;
                case 21: // MS Graph USGovL5
                    PopulateCalendarSettings(appSettings, (JObject)child, GraphEnvironment.US_GOV_L5_DOD_GRAPH);
                    break;
                case 4: // Pexip
                case 5: // CMS
                    PopulateMcuSettings(appSettings, (JObject)child);
                    break;
                case 14: // Webex
                case 17: // Webex Enterprise Approved
                    PopulateWebexSettings(appSettings, (JObject)child);
                    // The FedRamp flag is set even when PopulateWebexSettings skipped the entry
                    // for lacking integration code 8. The last enabled Webex entry decides it.
                    appSettings.UseFedRampWebex = false;
                    break;
                case 15: // Webex FedRamp
                    PopulateWebexSettings(appSettings, (JObject)child);
                    appSettings.UseFedRampWebex = true;
                    break;
                case 18: // Webex Business
                    PopulateWebexSettings(appSettings, (JObject)child);
                    appSettings.UseFedRampWebex = false;
                    break;
                case 19: // Webex Business FedRamp
                    PopulateWebexSettings(appSettings, (JObject)child);
                    appSettings.UseFedRampWebex = true;
                    break;
                case 16: // PAPI
                    PopulatePAPISettings(appSettings, (JObject)child);
                    break;
            }
        }
    }

    /// <summary>
    /// Only turns ConnectIsEnabled on, and only when the apiIntegration list contains code 10. It
    /// never turns it off.
    /// </summary>
    private void PopulatePAPISettings(ApplicationSettings appSettings, JObject json)
    {
        if (!json["apiIntegration"].ToObject<List<int>>().Contains(10))
        {
            // skip objects which are not PAPI integrations
            return;
        }

        appSettings.ConnectIsEnabled = true;
    }

    /// <summary>
    /// Credentials are overwritten by each qualifying entry, so the last Webex entry with
    /// integration code 8 wins.
    /// </summary>
    private void PopulateWebexSettings(ApplicationSettings appSettings, JObject json)
    {
        if (!json["apiIntegration"].ToObject<List<int>>().Contains(8))
        {
            // skip objects which are not Webex integrations
            return;
        }

        appSettings.WebexClientId = json.Value<string>("webexClientId");
        appSettings.WebexClientSecret = json.Value<string>("webexClientSecret");
        appSettings.WebexRefreshToken = json.Value<string>("refreshToken");
    }

    /// <summary>
    /// CdrTag is written by every MCU entry with integration code 2, default or not, so the last
    /// one processed wins. A default MCU fills the scalar MCU fields and returns without being
    /// appended to MCUs. Non-default ones are appended in array order.
    /// </summary>
    private void PopulateMcuSettings(ApplicationSettings appSettings, JObject json)
    {
        if (!json["apiIntegration"].ToObject<List<int>>().Contains(2))
        {
            // skip objects which are not MCU integrations
            return;
        }

        appSettings.CdrTag = json.Value<string>("cdrTag");
        if (json.Value<bool>("default"))
        {
            appSettings.MCUId = json.Value<string>("id");
            appSettings.MCUType = ToMcuType(json.Value<int>("connectionType"));
            appSettings.MCUHostname = json.Value<string>("address");
            appSettings.MCUUsername = json.Value<string>("username");
            appSettings.MCUPassword = json.Value<string>("password");
            appSettings.MCUDefaultPexipLocation = json.Value<string>("defaultDialoutLocation");
            appSettings.ConferenceEndWarningPexipNode = json.Value<string>("pexipReverseProxy");
            return;
        }

        var mcu = new MCUConfig();
        mcu.Id = json.Value<string>("id");
        mcu.MCUType = ToMcuType(json.Value<int>("connectionType"));
        mcu.Hostname = json.Value<string>("address");
        mcu.Username = json.Value<string>("username");
        mcu.Password = json.Value<string>("password");
        mcu.DefaultPexipLocation = json.Value<string>("defaultDialoutLocation");
        mcu.ConferenceEndWarningPexipNode = json.Value<string>("pexipReverseProxy");
        appSettings.MCUs.Add(mcu);
    }

    /// <summary>
    /// Maps 4 to MCUType.Pexip and 5 to MCUType.CMS. Any other value throws ArgumentException.
    /// PopulateServerSettings reaches this only for types 4 and 5.
    /// </summary>
    private MCUType ToMcuType(int type)
    {
        switch (type)
        {
            case 4:
                return MCUType.Pexip;
            case 5:
                return MCUType.CMS;
            default:
                throw new ArgumentException();
        }
    }

    /// <summary>
    /// Type 1 builds a one-time pool from a number range, and type 2 builds a pool from a listed
    /// set of VMRs. Any other type throws ArgumentException and aborts the whole conversion. Pools
    /// whose MCU is not configured are dropped without error.
    /// </summary>
    private void PopulateVMRPoolSettings(ApplicationSettings appSettings, string value)
    {
        // empty object is "[]", not null.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Taken once, before the loop. It reflects the MCUs that PopulateServerSettings has
        // already added.
        var configuredMCUs = appSettings.GetAllMCUs();

        foreach (var child in JArray.Parse(value))
        {
            VMRPool vmrPool;

            var type = child.Value<int>("type");
            switch (type)
            {
                case 1: // one-time vmrs
                    // The oneTimeVmr object is expected for type 1 pools. Its range bounds are
                    // read as long values.
                    var oneTimeJson = (JObject)child["oneTimeVmr"]!;
                    vmrPool = new OneTimeVMRPool()
                    {
                        Domain = oneTimeJson.Value<string>("domain"),
                        Prefix = oneTimeJson.Value<string>("prefix"),
                        RangeStart = oneTimeJson.Value<long>("rangeStart"),
                        RangeEnd = oneTimeJson.Value<long>("rangeEnd"),
                        GenerateHostPins = oneTimeJson.Value<bool>("generateHostPin"),
                        GenerateGuestPins = oneTimeJson.Value<bool>("generateGuestPin"),
                        ParticipantLabels = oneTimeJson.Value<bool>("showParticipantLabels"),
                    };
                    break;
                case 2: // pre-provisioned vmrs
                    // For type 2 pools, each item of preProvisionedVmrs becomes one VMRInfo, in
                    // array order. The pins are read as integers.
                    var preprovJson = (JArray)child["preProvisionedVmrs"]!;
                    vmrPool = new PreProvisionedVMRPool();
                    foreach (var vmr in preprovJson)
                    {
                        ((PreProvisionedVMRPool)vmrPool).VMRs.Add(new VMRInfo()
                        {
                            Uri = vmr.Value<string>("URI"),
                            NumericUri = vmr.Value<string>("numericUri"),
                            HostPin = vmr.Value<int>("hostPin"),
                            GuestPin = vmr.Value<int>("guestPin")
                        });
                    }

                    break;
                default:
                    throw new ArgumentException();
            }

            // Fields common to both pool kinds are set after the switch. This relies on every
            // non-throwing case having assigned vmrPool.
            vmrPool.Id = child.Value<string>("id");
            vmrPool.Name = child.Value<string>("name");
            vmrPool.Description = child.Value<string>("description");
            vmrPool.Priority = child.Value<int>("priority");
            vmrPool.IsDefault = child.Value<bool>("default");
            vmrPool.MCUId = child.Value<string>("MCUid");
            vmrPool.DefaultMCULocation = child.Value<string>("defaultDialOutLocation");

            // For example, a pool with MCUid "m2" is kept only if some configured MCU has Id "m2".
            // Otherwise it is silently skipped.
            if (configuredMCUs.Any(x => x.Id == vmrPool.MCUId))
            {
                appSettings.VMRPools.Add(vmrPool);
            }
        }
    }

    /// <summary>
    /// An empty list gives null. A null, empty or "default" id gives the first policy marked
    /// IsDefaultPolicy, or null if none is marked. Any other id must match PolicyId exactly. An
    /// unknown id such as "p9" gives null rather than the default.
    /// </summary>
    internal UnbookingPolicy? GetUnbookingPolicy(string policyId, List<UnbookingPolicy> allUnbookingPolicies)
    {
        UnbookingPolicy? policy = null;

        if (allUnbookingPolicies.Count == 0)
        {
            return null;
        }

        if (allUnbookingPolicies.Any(p => p.IsDefaultPolicy))
        {
            policy = allUnbookingPolicies.First(p => p.IsDefaultPolicy);
        }

        if (string.IsNullOrEmpty(policyId) || policyId == "default")
        {
            return policy;
        }

        if (allUnbookingPolicies.Any(p => p.PolicyId == policyId))
        {
            return allUnbookingPolicies.First(p => p.PolicyId == policyId);
        }

        return null;
    }

    /// <summary>
    /// Builds one endpoint per enabled room, attaching matching enabled video systems, location
    /// coordinates and per-alias advanced options. Endpoints are appended to appSettings.endpoints
    /// in room order. An empty rooms value adds nothing.
    /// </summary>
    internal void PopulateEndpoints(ApplicationSettings appSettings,
                                    string roomsValue,
                                    string? videoSystemsValue,
                                    List<DorviLia.Appliance.Core.Library.Config.Models.LocationTag> tags,
                                    string unbookingPoliciesValue,
                                    bool? oldGlobalInRoomBookingMacro,
                                    string? defaultCountryTagId)
    {
        if (string.IsNullOrEmpty(roomsValue))
        {
            return;
        }

        // Policies are parsed once and shared by all rooms. Disabled or incomplete policies are
        // already filtered out.
        var allUnbookingPolicies = GetUnbookingPolicies(appSettings, unbookingPoliciesValue);
        var rooms = JArray.Parse(roomsValue);
        var videoSystems = JArray.Parse(videoSystemsValue ?? "[]");
        bool allowTrackIpChanges = !stigHelper_.IsStigModeEnabled(); // dhcp tracking not compatible with stig mode

        // Each room element is cast to JObject by the foreach. A non-object element throws
        // InvalidCastException.
        foreach (JObject roomJson in rooms)
        {
            if (!roomJson.Value<bool>("enabled"))
            {
                continue; // only enabled rooms
            }

            // The room address serves both as the endpoint alias and as the key that links video
            // systems to this room.
            string roomAddress = roomJson.Value<string>("address");
            string vmrPoolId = roomJson.Value<string>("vmrPoolId");
            string unbookingPolicyId = roomJson.Value<string>("sotDebookingPolicyId");

            var endpoint = new Models.Endpoint
            {
                Name = roomJson.Value<string>("name"),
                Alias = roomAddress,
                vmrPoolId = vmrPoolId,
                RoomSize = roomJson.Value<int?>("size") ?? 6,
                LocationTagId = roomJson.Value<string>("locationTagId"),
                CountryTagId = roomJson.Value<string>("countryTagId"),
                UnbookingPolicy = GetUnbookingPolicy(unbookingPolicyId, allUnbookingPolicies)
            };

            
            // Optional list of explicitly linked system ids. When it is absent, the list is empty
            // and only address matching applies.
            var videoSystemIds = roomJson["videoSystemsIds"]?.Select(x => x.ToString()).ToList() ?? new List<string>();
            // A system attaches when its roomAddress equals this room's address or its uniqueId is
            // listed in videoSystemsIds, and it is enabled. A system matching both is added once,
            // but one that matches several rooms is attached to each of them.
            var systems = videoSystems.Where(x => (x.Value<string?>("roomAddress") == roomAddress
                                               || videoSystemIds.Contains(x.Value<string>("uniqueId")))
                                               && x.Value<bool>("enabled")
            ).ToList();
            if (systems != null)
            {
                foreach (var system in systems)
                {
                    if (!system.Value<bool>("enabled"))
                    {
                        continue; // only enabled systems
                    }

                    // The room JSON is passed along so its OBTP policy can set the system's
                    // exclusions.
                    var videoSystem = PopulateVideoSystem(appSettings, oldGlobalInRoomBookingMacro, allowTrackIpChanges, roomJson, roomAddress, endpoint, system);
                    endpoint.VideoSystems.Add(videoSystem);
                }
            }

            // Set tag location
            string? tagId = null;
            // Tag precedence is location tag, then country tag, then the default tag. For example,
            // empty location, country "c1" and default "d" gives "c1". When the chosen id matches
            // no tag, no coordinates are set and the next id is not tried.
            if (!string.IsNullOrEmpty(endpoint.LocationTagId))
            {
                tagId = endpoint.LocationTagId;
            }
            else if (!string.IsNullOrEmpty(endpoint.CountryTagId))
            {
                tagId = endpoint.CountryTagId;
            }
            else if (!string.IsNullOrEmpty(defaultCountryTagId))
            {
                tagId = defaultCountryTagId;
            }
            
            if (!string.IsNullOrEmpty(tagId))
            {
                var tag = tags.FirstOrDefault(x => x.uniqueId == tagId);
                if (tag is not null)
                {
                    endpoint.TagLatitude = tag.latitude;
                    endpoint.TagLongitude = tag.longitude;
                }
            }

            // get extra advanced settings
            if (appSettings.AdvancedSettings.DeleteSubject(endpoint.Alias))
            {
                // AdvancedSettings answers per alias, so these options follow the room address
                // rather than the room name.
                endpoint.deleteSubject = true;
            }

            if (appSettings.AdvancedSettings.AddOrganizerToSubject(endpoint.Alias))
            {
                endpoint.addOrganizerToSubject = true;
            }

            var dialoutBeforeMeetingMinutes = appSettings.AdvancedSettings.DialoutBeforeMeetingMinutes(endpoint.Alias);
            endpoint.DialoutBeforeMeetingMinutes = dialoutBeforeMeetingMinutes;

            // The endpoint is added even when no video system matched.
            appSettings.endpoints.Add(endpoint);
        }
    }

    /// <summary>
    /// Builds one EndpointHardware from a system's JSON. For calendarless systems, roomJson and
    /// roomAddress are null. The endpoint argument receives only the macro API password, and the
    /// order of the steps below matters where later flags read earlier ones.
    /// </summary>
    private EndpointHardware PopulateVideoSystem(ApplicationSettings appSettings,
                                                 bool? oldGlobalInRoomBookingMacro,
                                                 bool allowTrackIpChanges,
                                                 JObject? roomJson,
                                                 string? roomAddress,
                                                 Models.Endpoint endpoint,
                                                 JToken? systemJson)
    {
        var ipAddress = systemJson?.Value<string>("ipAddress");
        if (!string.IsNullOrEmpty(ipAddress)) {
            ipAddress = ipAddress
                .Replace("HTTP://", "http://", StringComparison.InvariantCultureIgnoreCase)
                .Replace("HTTPS://", "https://", StringComparison.InvariantCultureIgnoreCase);
        }
        bool https = ipAddress?.StartsWith("https://") == true;
        if (ipAddress?.StartsWith("http://") == true) {
            ipAddress = ipAddress.Substring("http://".Length);
        }
        else if (https) {
            ipAddress = ipAddress.Substring("https://".Length);
        }
        var videoSystem = new EndpointHardware
        {
            SystemIPAddress = ipAddress,
            SystemUsername = systemJson?.Value<string>("username"),
            SystemPassword = systemJson?.Value<string>("password"),
            SerialNumber = systemJson?.Value<string>("serialNumber"),
            https = https,
            Location = systemJson?.Value<string>("preferredDialOutLocation"),
            VideoSystemId = systemJson?.Value<string>("uniqueId"),
            RoomAddress = roomAddress,
            UseRoomSeriesAsSensor = systemJson?.Value<bool>("peopleCountTracking") ?? false,
            TrackIpAddressChanges = systemJson?.Value<bool>("dhcpTracking") ?? false,
            WebexDeviceId = systemJson?.Value<string>("webexDeviceId"),
            SoftwareVersion = systemJson?.Value<string>("softwareVersion"),
        };

        // PreferSpark is read only for systems that have a Webex device id. Other systems keep the
        // EndpointHardware default.
        if(!string.IsNullOrEmpty(videoSystem.WebexDeviceId)) {
            videoSystem.PreferSpark = systemJson?.Value<bool>("preferSpark") ?? false;
        }

        // In STIG mode, a configured dhcpTracking of true is forced off.
        if (videoSystem.TrackIpAddressChanges && !allowTrackIpChanges)
        {
            videoSystem.TrackIpAddressChanges = false;
        }

        // Macros
        if (oldGlobalInRoomBookingMacro != null)
        {
            // The old global setting wins over per-system macros. Only InRoomBooking is taken from
            // it, AutoDial and ConnectControl are set false, and the remaining macro flags keep
            // their VideosystemMacros defaults.
            videoSystem.VideosystemMacros = new VideosystemMacros()
            {
                InRoomBooking = oldGlobalInRoomBookingMacro.Value,
                AutoDial = false,
                ConnectControl = false
            };
        }
        else
        {
            // A missing or JSON-null macros object leaves VideosystemMacros at the
            // EndpointHardware default.
            var macros = systemJson?["videosystemMacros"];
            if (macros != null && macros.Type != JTokenType.Null)
            {
                videoSystem.VideosystemMacros = new VideosystemMacros()
                {
                    InRoomBooking = macros?.Value<bool>("inRoomBooking") ?? false,
                    AutoDial = macros?.Value<bool>("autoDial") ?? false,
                    ConnectControl = macros?.Value<bool>("connectControl") ?? false,
                    JoinById = !appSettings.AdvancedSettings.JoinByIdAndPwd && (macros?.Value<bool>("joinById") ?? false),
                    SipB2BUserAgent = macros?.Value<bool>("sipB2BUserAgent") ?? false,
                    ScreenMirroring = macros?.Value<bool>("dualScreens") ?? false,
                    ConnectDualScreenFeature = macros?.Value<bool>("connectDualScreenFeature") ?? false,
                    ConnectAlwaysDualScreenFeature = macros?.Value<bool>("connectAlwaysDualScreenFeature") ?? false,
                    GoMacro = macros?.Value<bool>("goMacro") ?? false,
                    JoinByIdPwdTeams = appSettings.AdvancedSettings.JoinByIdAndPwd && (macros?.Value<bool>("joinByIdPwdTeams") ?? false),
                    JoinByIdPwdGoogle = appSettings.AdvancedSettings.JoinByIdAndPwd && (macros?.Value<bool>("joinByIdPwdGoogle") ?? false),
                    JoinByIdPwdZoom = appSettings.AdvancedSettings.JoinByIdAndPwd && (macros?.Value<bool>("joinByIdPwdZoom") ?? false),
                };
            }
        }

        // obtp exclusions
        var roomPolicy = roomJson?["obtpPolicy"];
        // Only room-linked systems can get exclusions. Calendarless systems pass a null roomJson,
        // so they skip this.
        if (roomPolicy != null && roomPolicy.Type != JTokenType.Null)
        {
            var exclusions = (JArray?)roomPolicy["excludedMeetingTypes"];
            if (exclusions is not null)
            {
                videoSystem.ObtpExclusions = exclusions.ToObject<List<BasicmeetingtypeEnum>>();
            }
        }

        // connectivity
        var systemConnectivityOrder = systemJson?["connectivityOrder"];
        var systemConnectivityPreferences = systemJson?["connectivityPreferences"];
        // The legacy order object holds three slots. The value 3 expands into the three CONNECT
        // types, and other integers are cast directly to ConnectivityType. For example, first 3,
        // second a, third b gives five entries: CONNECT_ONPREM, CONNECT_VPN, CONNECT_MOBILE, a, b.
        // When this object is absent, the connectivityPreferences array is used, and failing that,
        // ONPREM alone.
        if (systemConnectivityOrder != null && systemConnectivityOrder.Type != JTokenType.Null)
        {
            // first
            if (systemConnectivityOrder.Value<int>("first") == 3)
            {
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_ONPREM);
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_VPN);
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_MOBILE);
            }
            else
            {
                videoSystem.ConnectivityPreferences.Add((VideoSystem.ConnectivityType)systemConnectivityOrder.Value<int>("first"));
            }

            // second
            if (systemConnectivityOrder.Value<int>("second") == 3)
            {
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_ONPREM);
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_VPN);
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_MOBILE);
            }
            else
            {
                videoSystem.ConnectivityPreferences.Add((VideoSystem.ConnectivityType)systemConnectivityOrder.Value<int>("second"));
            }

            // third
            if (systemConnectivityOrder.Value<int>("third") == 3)
            {
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_ONPREM);
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_VPN);
                videoSystem.ConnectivityPreferences.Add(VideoSystem.ConnectivityType.CONNECT_MOBILE);
            }
            else
            {
                videoSystem.ConnectivityPreferences.Add((VideoSystem.ConnectivityType)systemConnectivityOrder.Value<int>("third"));
            }
        }
        else if (systemConnectivityPreferences != null && systemConnectivityPreferences.Type == JTokenType.Array)
        {
            // we can use the array as it has always been an array since ZERO-8286 was implemented.

            videoSystem.ConnectivityPreferences = systemConnectivityPreferences.ToObject<List<VideoSystem.ConnectivityType>>();
        }
        else
        {
            //default to onprem only
            videoSystem.ConnectivityPreferences = new List<VideoSystem.ConnectivityType>() { VideoSystem.ConnectivityType.ONPREM };
        }

        // Runs after all three sources above. For example, [CONNECT_ONPREM, CONNECT_VPN,
        // CONNECT_MOBILE, ONPREM] becomes [ONPREM]. A list made only of CONNECT types ends up
        // empty.
        if (!appSettings.ConnectIsEnabled) {
            videoSystem.ConnectivityPreferences = RemoveConnectConnectivityPreferences(videoSystem.ConnectivityPreferences);
        }

        // Codes "1" to "4" map to sip, mssip, h323 and rtmp. Any other value, including null, is
        // stored unchanged.
        var protocol = systemJson?.Value<string>("protocol");
        if (protocol == "1")
        {
            protocol = "sip";
        }
        else if (protocol == "2")
        {
            protocol = "mssip";
        }
        else if (protocol == "3")
        {
            protocol = "h323";
        }
        else if (protocol == "4")
        {
            protocol = "rtmp";
        }

        videoSystem.Protocol = protocol;
        // The polycom flag has to be set here, before the dial-option step copies it into
        // EwsButtonFetchEnabled.
        if (systemJson?.Value<string>("type") == "2")
        {
            videoSystem.polycom = true;
        }

        // Codes 1 and 4 both map to C_series and differ only in SoftwareType. A missing
        // endpointType key reads as 0 and maps to IX. Only a null systemJson or an unlisted code
        // reaches the NotSet default.
        switch (systemJson?.Value<int>("endpointType"))
        {
            case 0:
                videoSystem.EndpointType = EndpointType.IX;
                break;
            case 1:
                videoSystem.EndpointType = EndpointType.C_series;
                videoSystem.SoftwareType = "TC";
                break;
            case 2:
                videoSystem.EndpointType = EndpointType.NotSet;
                break;
            case 3:
                videoSystem.EndpointType = EndpointType.PLCM;
                break;
            case 4:
                videoSystem.EndpointType = EndpointType.C_series;
                videoSystem.SoftwareType = "CE";
                break;
            case 5:
                videoSystem.EndpointType = EndpointType.Microsoft_Teams_Room;
                break;
            case 6:
                videoSystem.EndpointType = EndpointType.RoomOs;
                break;
            default:
                videoSystem.EndpointType = EndpointType.NotSet;
                break;
        }

        var dialOption = systemJson?.Value<string>("dialOption");
        // "1" enables OBTP, "2" sets a dial-out URI, "4" inserts tokens and "5" inserts the hybrid
        // calendar. Any other value, including "3", changes nothing.
        if (dialOption == "1")
        {
            videoSystem.obtp = true;
        }
        else if (dialOption == "2")
        {
            videoSystem.DialOutURI = systemJson?.Value<string>("URI");
        }
        else if (dialOption == "4")
        {
            videoSystem.InsertPolycomTokens = true;
            videoSystem.EwsButtonFetchEnabled = videoSystem.polycom;
        }
        else if (dialOption == "5")
        {
            videoSystem.InsertHybridCalendar = true;
        }

        // Written onto the shared endpoint, so in a room with several systems the last system
        // processed sets it.
        endpoint.MacroMeetingsAPIPassword = systemJson?.Value<string>("MacroMeetingsAPIPassword");
        // The pattern covers NotSet and C_series only. It runs last, so in the cloud it clears an
        // OBTP flag set by dial option "1" and drops the IP address parsed above.
        bool suiteCloudRestrictedFeature = suiteCloudHelper_.IsInSuiteCloud() && videoSystem.EndpointType is EndpointType.NotSet or EndpointType.C_series;
        if (suiteCloudRestrictedFeature)
        {
            // OBTP is not supported for SuiteCloud, reset to false as a fail safe
            // We also don't want C-series to have a IP address
            videoSystem.obtp = false;
            videoSystem.SystemIPAddress = null;
        }

        return videoSystem;
    }

    /// <summary>
    /// Only in the cloud: each enabled system that no room endpoint holds becomes a standalone
    /// endpoint with no name or alias. It is stored in endpointsWithoutCalendar, not in endpoints.
    /// </summary>
    private void PopulateEndpointsWithoutCalendar(ApplicationSettings appSettings,
                                                  string? videoSystemsValue,
                                                  bool? oldGlobalInRoomBookingMacro)
    {
        if (string.IsNullOrEmpty(videoSystemsValue))
        {
            return;
        }

        if (!suiteCloudHelper_.IsInSuiteCloud())
        {
            return;
        }

        var videoSystems = JArray.Parse(videoSystemsValue ?? "[]");
        bool allowTrackIpChanges = !stigHelper_.IsStigModeEnabled(); // dhcp tracking not compatible with stig mode

        foreach (var videoSystemAsJson in videoSystems)
        {
            if (!videoSystemAsJson.Value<bool>("enabled"))
            {
                continue; // only enabled systems
            }

            var videoSystemId = videoSystemAsJson.Value<string>("uniqueId");
            // Matching is on VideoSystemId against room endpoints built so far. The resource
            // account endpoints added later carry no video systems.
            if (!appSettings.endpoints.Any(x => x.VideoSystems.Any(y => y.VideoSystemId == videoSystemId)))
            {
                var endpoint = new Models.Endpoint();
                var videoSystem = PopulateVideoSystem(appSettings, oldGlobalInRoomBookingMacro, allowTrackIpChanges, null, null, endpoint, videoSystemAsJson);
                endpoint.VideoSystems.Add(videoSystem);
                appSettings.endpointsWithoutCalendar.Add(endpoint);
            }
        }
    }

    /// <summary>
    /// Returns a new list without the three CONNECT types and keeps the other entries in their
    /// original order.
    /// </summary>
    internal List<VideoSystem.ConnectivityType> RemoveConnectConnectivityPreferences(List<VideoSystem.ConnectivityType> connectivityPreferences) {
        return connectivityPreferences.Where(c => 
            c != VideoSystem.ConnectivityType.CONNECT_ONPREM
            && c != VideoSystem.ConnectivityType.CONNECT_VPN
            && c != VideoSystem.ConnectivityType.CONNECT_MOBILE).ToList();
    }

    
    /// <summary>
    /// The global OBTP policy (config 1106) has the shape of a room's obtpPolicy.
    /// </summary>
    private void PopulateObtpExclusions(ApplicationSettings appSettings, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // The value must parse to a JSON object. A missing excludedMeetingTypes key leaves the
        // empty list set by the caller.
        var exclusions = (JArray?)JToken.Parse(value)["excludedMeetingTypes"];
        if (exclusions is not null)
        {
            appSettings.GlobalObtpExclusions = exclusions.ToObject<List<BasicmeetingtypeEnum>>();
        }
    }

    /// <summary>
    /// Rules are appended in array order. Priority is stored but not sorted here. appliesto and
    /// ruletype must name an enum member or hold its number; anything else makes Enum.Parse throw
    /// ArgumentException and aborts the conversion.
    /// </summary>
    private void PopulateMatchingRules(ApplicationSettings appSettings, string value)
    {
        // empty object is "[]", not null.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        foreach (var child in JArray.Parse(value))
        {
            var matchingRule = new DorviLia.SMS.Library.Models.MatchingRule
            {
                matchingRuleAppliesToEnum = (RuleappliestoEnum)Enum.Parse(typeof(RuleappliestoEnum), child.Value<string>("appliesto")),
                matchingRulePriority = child.Value<int>("priority"),
                matchingRuleType = (MatchingruleEnum)Enum.Parse(typeof(MatchingruleEnum), child.Value<string>("ruletype")),
                matchingValue = child.Value<string>("matchingvalue"),
                replaceValue = child.Value<string>("replacevalue")
            };

            appSettings.matchingRules.Add(matchingRule);
        }
    }

    /// <summary>
    /// Only enabled policies that carry all three timing keys become UnbookingPolicy objects. A
    /// missing sendUnbookWarningToOrganizer reads as false.
    /// </summary>
    private List<UnbookingPolicy> GetUnbookingPolicies(ApplicationSettings appSettings, string value)
    {
        List<UnbookingPolicy> policies = new List<UnbookingPolicy>();

        if (string.IsNullOrEmpty(value))
        {
            return policies;
        }

        foreach (JObject child in JArray.Parse(value))
        {
            if (!child.Value<bool>("enabled"))
            {
                continue; // only enabled policies
            }

            if (!child.ContainsKey("debookUnusedRooms") || !child.ContainsKey("waitForWarningMinutes") || !child.ContainsKey("waitForDebookMinutes"))
            {
                continue; // invalid config.
            }

            UnbookingPolicy policy = new();

            policy.UnbookInactiveRooms = child.Value<bool>("debookUnusedRooms");
            policy.SendUnbookWarningToOrganizer = child.Value<bool>("sendUnbookWarningToOrganizer");

            int waitForWarningMinutes = child.Value<int>("waitForWarningMinutes");
            int waitForDebookMinutes = child.Value<int>("waitForDebookMinutes");

            // For example, waitForWarningMinutes 15 and waitForDebookMinutes 20 give: reject wait
            // 5, people-count window min(15, 10) = 10, minimum duration 15, threshold 30.0 / (10 ×
            // 60) = 0.05. A warning wait of 0 makes the window 0, and the threshold becomes
            // positive infinity instead of throwing.
            policy.UnbookConditionWaitForRejectMinutes = waitForDebookMinutes - waitForWarningMinutes;
            policy.UnbookConditionPeopleCountWindowMinutes = Math.Min(waitForWarningMinutes, 10);
            policy.UnbookConditionMinimumMeetingDurationMinutes = waitForWarningMinutes;
            policy.UnbookConditionPeopleCountThreshold = 30.0 / ((double)policy.UnbookConditionPeopleCountWindowMinutes * 60);
            policy.PolicyId = child.Value<string>("uniqueId");
            policy.IsDefaultPolicy = child.Value<bool>("isDefault");

            policies.Add(policy);
        }

        return policies;
    }

    /// <summary>
    /// Reads the API key and license string from one JSON object. Missing keys leave them null.
    /// </summary>
    private void PopulateLicenseSettings(ApplicationSettings appSettings, string value)
    {
        // empty object is "{}", not null.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        var json = JObject.Parse(value);
        appSettings.JoinApiKey = json.Value<string>("apiKey");
        appSettings.JoinProductLicense = json.Value<string>("license");
    }

    /// <summary>
    /// The value is an array of {id, name} pairs. It becomes a dictionary from cleaned id to
    /// cleaned name, with ids compared case-insensitively, so two ids differing only in case make
    /// ToDictionary throw ArgumentException.
    /// </summary>
    private void PopulateAdvancedSettings(ApplicationSettings appSettings, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Convert to dictionary for AdvancedSettings class
        var dict = JArray.Parse(value).ToDictionary(
            x => StringCleanup.CleanString(x.Value<string>("id"))!,
            x => StringCleanup.CleanString(x.Value<string>("name"))!,
            StringComparer.OrdinalIgnoreCase);

        // miniprofiler can be turned on, but cannot be turned off after it's been turned on
        if (appSettings.AdvancedSettings.IsMiniprofilerOn && !Core.Library.Appliance.Basic.IsInDebug()) {
            // turn off in UI config to be consistent:
            dict[AdvancedConfigNameHelper.Join.ProfilerOn] = "false";
        }
        // The emulation fields are copied after Load, so they reflect the values just loaded.
        appSettings.AdvancedSettings.Load(dict);
        appSettings.emulateMode = appSettings.AdvancedSettings.ObtpEmulate;
        appSettings.emulationModeURL = appSettings.AdvancedSettings.ObtpEmulateUrl;
    }

    /// <summary>
    /// Collects forced values into one dictionary and passes only those keys to a second Load call.
    /// With no overrides, Load is not called again.
    /// </summary>
    private void PopulateAdvancedSettingsOverrides(ApplicationSettings appSettings)
    {
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        OverrideIgnoreSyncGen(appSettings, overrides);
        OverrideUseCalendarSubscriptions(appSettings, overrides);
        if (overrides.Any()) {
            appSettings.AdvancedSettings.Load(overrides);
        }
    }

    /// <summary>
    /// Depends on VMR pools already being populated. For example, two pools with IgnoreSyncGen true
    /// yield an override of "false". With zero or one pool, the setting is left as loaded.
    /// </summary>
    static void OverrideIgnoreSyncGen(ApplicationSettings appSettings, Dictionary<string, string> overrides)
    {
        // SUITE-16433: We do not want to hide VMRs from Join if only a single VMR pool is configured.
        // We make sure to do this very early, before any other behaviors kick in that depend on
        // the option.
        if (appSettings.VMRPools.Count > 1 && appSettings.AdvancedSettings.IgnoreSyncGen) {
            overrides[AdvancedConfigNameHelper.Join.IgnoreSyncGen] = "false";
        }
    }

    /// <summary>
    /// Subscriptions stay on only when CalendarType is 22 and the helper reports the cloud. For
    /// example, CalendarType 1 in the cloud, or 22 outside it, forces the setting to "false"
    /// whenever it was loaded as true.
    /// </summary>
    void OverrideUseCalendarSubscriptions(ApplicationSettings appSettings, Dictionary<string, string> overrides)
    {
        // SUITE-18485 All Suite Cloud deployments must only use the new Calendar notifications
        if (appSettings.CalendarType != 22 || !suiteCloudHelper_.IsInSuiteCloud()) {
            if (appSettings.AdvancedSettings.UseCalendarSubscriptions) {
                overrides[AdvancedConfigNameHelper.Join.UseCalendarSubscriptions] = "false";
            }
        }
    }
}
