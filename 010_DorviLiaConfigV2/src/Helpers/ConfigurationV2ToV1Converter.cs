/*
 * Rebuilds a flat list of version-1 configuration entries from a structured version-2
 * `FullConfig`, changing the list in place. `RefreshV1FromV2` runs a fixed series of converters.
 * Each converter serialises one slice of `FullConfig` to JSON and stores it through
 * `AddOrReplaceConfigItem`, which removes the first entry with the same `ConfigId` and appends a
 * new one stamped with the current UTC time. Calendar, meeting-server, Webex and gateway
 * connections are merged into the existing serialised connection list rather than replacing it.
 * The optional config reader is consulted only when the list holds no authentication entry whose
 * server address needs updating.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Appliance.Core.Library.Serialization;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Utils;
using DorviLia.Core.Integrations.MicrosoftGraph;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Config_v1 = DorviLia.Config.Library.Models.DatabaseModels.Config;

namespace DorviLia.ConfigV2.Helpers
{
    /// <summary>
    /// Writes into the caller's v1 list and also changes some v2 objects, namely each video
    /// system's `DialOption` and `RoomID`. Callers should not expect `v2Config` to be unchanged
    /// afterwards.
    /// </summary>
    public class ConfigurationV2ToV1Converter : IConfigurationV2ToV1Converter
    {
        /// <summary>
        /// Read only in `GetAuthTypeInformation`, as a second source after the v1 list. When it is
        /// null, that fallback yields a new empty `AuthTypeInformation`.
        /// </summary>
        private readonly IConfigReader? _configReader;
        /// <summary>
        /// Handed to every `AddOrReplace` call on the connection list, so it decides which existing
        /// connection an incoming one replaces.
        /// </summary>
        private readonly ConnectionComparer _connectionComparer = new ConnectionComparer();

        public ConfigurationV2ToV1Converter(IConfigReader? configReader = null)
        {
            _configReader = configReader;
        }

        /// <summary>
        /// Runs the converters in a fixed order against the same list. Entries the v2 model does
        /// not cover are left untouched. Each covered entry is removed and re-added, so it moves to
        /// the end of the list.
        /// </summary>
        public void RefreshV1FromV2(FullConfig v2Config, List<Config_v1> v1Config)
        {
            // Advanced key-value settings are written before template validation. If a template is
            // rejected below, this entry has already been replaced and nothing rolls it back.
            AddOrReplaceConvertedV2AdvancedConfig( v2Config, v1Config);

            foreach (var template in v2Config.EmailTemplates)
            {
                // Every template's `ConfigId` must appear in `EmailTemplateCatalog.Definitions`.
                // The first unknown template aborts the refresh with a `ValidationException`,
                // leaving the list partly converted.
                if (!EmailTemplateCatalog.Definitions.Any(d => d.ConfigId == template.ConfigId))
                {
                    throw new ValidationException("Unknown email template.");
                }

                // An existing template entry is edited in place. It keeps its position and its old
                // `DataFreshness`, unlike entries written through `AddOrReplaceConfigItem`.
                var config = v1Config.FirstOrDefault(c => c.ConfigId == (int)template.ConfigId);
                if (config != null)
                {
                    // The HTML is stored as a JSON string literal, quotes and escapes included,
                    // not as raw markup.
                    config.Value = JsonConvert.SerializeObject(template.Html);
                    config.Type = "htmleditor";
                }
                else
                {
                    AddOrReplaceConfigItem(v1Config, template.ConfigId, JsonConvert.SerializeObject(template.Html), "htmleditor");
                }
            }

            // The whole VMR pool collection goes into a single entry as one JSON array.
            AddOrReplaceConfigItem(
                v1Config,
                ConfigIds.VMRPools,
                JsonConvert.SerializeObject(v2Config.VmrPools),
                "vmrpools"
            );

            // Merges calendar, meeting-server, Webex and gateway connections into the single
            // serialised `Connections` entry.
            AddOrReplaceV2CalendarConnectionsToExistingV1ConnectionConfig(v2Config, v1Config);
            AddOrReplaceConvertedV2JoinById( v2Config, v1Config);
            // This step also writes derived `DialOption` and `RoomID` values back onto
            // `v2Config.VideoSystems`.
            AddOrReplaceConvertedV2VideoSystemsAndRooms( v2Config, v1Config);
            AddOrReplaceConvertedV2EwsEmulator( v2Config, v1Config);
            AddOrReplaceConvertedV2CalendarSync( v2Config, v1Config);
            AddOrReplaceConvertedV2ConferenceSettings( v2Config, v1Config);
            AddOrReplaceConvertedV2DialIn(v2Config, v1Config);

            // The control-service flag is stored as the JSON literal `true` or `false`.
            AddOrReplaceConfigItem(
                v1Config,
                ConfigIds.ConnectControlSystemEnabled,
                JsonConvert.SerializeObject(v2Config.ControlService.Enabled),
                "checkbox"
            );

            AddOrReplaceConvertedV2CiscoVideoSystems(v2Config, v1Config);
            AddOrReplaceConvertedV2NetworkProxy(v2Config, v1Config);
            AddOrReplaceConvertedV2CertificateConfig(v2Config, v1Config);
            AddOrReplaceConvertedV2TeamsCertificateConfig(v2Config, v1Config);
            // Reads the authentication entry as it stands in the list at this point. It updates
            // that entry only when a server address can be derived from the external address.
            AddOrReplaceConvertedV2ExternalAddressAndAuthenticationTypeServerAddressConfig(v2Config, v1Config);
        }

        /// <summary>
        /// Copies every dial-in option into its own entry. Booleans are stored as the JSON literals
        /// `true` or `false`.
        /// </summary>
        private void AddOrReplaceConvertedV2DialIn(FullConfig v2Config, List<Config_v1> v1Config)
        {
            var dialIn = v2Config.DialIn;

            AddOrReplaceConfigItem(v1Config, ConfigIds.SendAtStartBuffer, JsonConvert.SerializeObject(dialIn.SendAtStartBuffer), "checkbox");

            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInInternalGuests, JsonConvert.SerializeObject(dialIn.InternalGuests), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInInternalGuestsSkype, JsonConvert.SerializeObject(dialIn.InternalGuestsSkype), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInInternalGuestsStaticVmr, JsonConvert.SerializeObject(dialIn.InternalGuestsStaticVmr), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInExternalGuests, JsonConvert.SerializeObject(dialIn.ExternalGuests), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInExternalGuestsSkype, JsonConvert.SerializeObject(dialIn.ExternalGuestsSkype), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInExternalGuestsStaticVmr, JsonConvert.SerializeObject(dialIn.ExternalGuestsStaticVmr), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInOrganizer, JsonConvert.SerializeObject(dialIn.Organizer), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInOrganizerSkype, JsonConvert.SerializeObject(dialIn.OrganizerSkype), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInOrganizerStaticVmr, JsonConvert.SerializeObject(dialIn.OrganizerStaticVmr), "checkbox");

            // Stored as a JSON number, so a value of 10 becomes the text `10`.
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInMinutesBeforeStart, JsonConvert.SerializeObject(dialIn.MinutesBeforeStart), "number");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInUpdateSendersCalendar, JsonConvert.SerializeObject(dialIn.UpdateSendersCalendar), "checkbox");

            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInOrganizerWebex, JsonConvert.SerializeObject(dialIn.OrganizerWebex), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInInternalGuestsWebex, JsonConvert.SerializeObject(dialIn.InternalGuestsWebex), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInExternalGuestsWebex, JsonConvert.SerializeObject(dialIn.ExternalGuestsWebex), "checkbox");

            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInOrganizerZoom, JsonConvert.SerializeObject(dialIn.OrganizerZoom), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInInternalGuestsZoom, JsonConvert.SerializeObject(dialIn.InternalGuestsZoom), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInExternalGuestsZoom, JsonConvert.SerializeObject(dialIn.ExternalGuestsZoom), "checkbox");

            AddOrReplaceConfigItem(v1Config, ConfigIds.DialInInsertConnectInviteTemplate, JsonConvert.SerializeObject(dialIn.InsertConnectInviteTemplate), "checkbox");
        }

        /// <summary>
        /// Copies conference message settings. Strings are stored JSON-quoted, so `Ending` becomes
        /// `"Ending"` with the quotes.
        /// </summary>
        private void AddOrReplaceConvertedV2ConferenceSettings(FullConfig v2Config, List<Config_v1> v1Config)
        {
            var conferenceSettings = v2Config.ConferenceSettings;

            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsEnabled, JsonConvert.SerializeObject(conferenceSettings.Enabled), "checkbox");

            // The v2 `EndWarningText` feeds the v1 ending-text entry, while v2 `EndingText` feeds
            // the auto-end entry below.
            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsConferenceEndingText, JsonConvert.SerializeObject(conferenceSettings.EndWarningText), "textinput");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsConferenceAutoEndText, JsonConvert.SerializeObject(conferenceSettings.EndingText), "textinput");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsCanceledMeetingText, JsonConvert.SerializeObject(conferenceSettings.CancelledText), "textinput");

            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsMessageDisplayDurationSeconds, JsonConvert.SerializeObject(conferenceSettings.MessageDisplayDurationSeconds), "number");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsMessageDisplayModeInVideo, JsonConvert.SerializeObject(conferenceSettings.MessageDisplayModeInVideo), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsMessageDisplayModeInChat, JsonConvert.SerializeObject(conferenceSettings.MessageDisplayModeInChat), "checkbox");

            // Stored as `textinput` even though the value is a minute setting; its JSON form
            // follows the property's own type.
            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsShowWarningsBeforeMinutes, JsonConvert.SerializeObject(conferenceSettings.ShowWarningsBeforeMinutes), "textinput");

            // Only the exact string "2" maps to 2. Anything else, including null or "1", maps to
            // 1.
            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsEndOfConferenceWarningsAreRelativeTo, JsonConvert.SerializeObject(conferenceSettings.EndOfConferenceWarningsAreRelativeTo == "2" ? 2 : 1), "selectinput");

            AddOrReplaceConfigItem(v1Config, ConfigIds.ConferenceSettingsMeetingManagerDisplayName, JsonConvert.SerializeObject(conferenceSettings.MeetingManagerDisplayName), "textinput");
        }

        private void AddOrReplaceConvertedV2CiscoVideoSystems(FullConfig v2Config, List<Config_v1> v1Config)
        {
            // Stored with the `selectinput` type; the JSON form follows the property's own type.
            AddOrReplaceConfigItem(v1Config, ConfigIds.CiscoVideoPushTlsVerify, JsonConvert.SerializeObject(v2Config.CiscoVideoSystems.PushTlsVerify), "selectinput");
            AddOrReplaceConfigItem(v1Config, ConfigIds.PreserveExistingFutureCiscoVideoBookings, JsonConvert.SerializeObject(v2Config.CiscoVideoSystems.PreserveExistingBookings), "checkbox");
        }

        /// <summary>
        /// Both values are stored as JSON numbers of days.
        /// </summary>
        private void AddOrReplaceConvertedV2CalendarSync(FullConfig v2Config, List<Config_v1> v1Config)
        {
            AddOrReplaceConfigItem(v1Config, ConfigIds.CalendarSyncWindowSize, JsonConvert.SerializeObject(v2Config.CalendarSync.WindowSizeDays), "number");
            AddOrReplaceConfigItem(v1Config, ConfigIds.CalendarSyncRefreshInterval, JsonConvert.SerializeObject(v2Config.CalendarSync.RefreshIntervalDays), "number");
        }

        /// <summary>
        /// A null `AdvancedKeys` collection is stored as an empty JSON array `[]`, so the entry
        /// always exists after a refresh.
        /// </summary>
        private void AddOrReplaceConvertedV2AdvancedConfig(FullConfig v2Config, List<Config_v1> v1Config)
        {
            AddOrReplaceConfigItem(
                v1Config,
                new Config_v1
                {
                    ConfigId = (int)ConfigIds.AdvancedKeyValue,
                    Value = JsonConvert.SerializeObject(v2Config.AdvancedKeys ?? []),
                    DataFreshness = DateTime.UtcNow,
                    Type = "keyvalue",
                });
        }

        /// <summary>
        /// A null external address is stored as an empty JSON string. The authentication entry is
        /// only rewritten when `KeycloakServerAddressGenerator` returns a non-blank address.
        /// </summary>
        private void AddOrReplaceConvertedV2ExternalAddressAndAuthenticationTypeServerAddressConfig(FullConfig v2Config, List<Config_v1> v1Config)
        {
            var externalAddress = v2Config.ExternalAddress ?? string.Empty;
            AddOrReplaceConfigItem(v1Config, ConfigIds.ExternalAddress, JsonConvert.SerializeObject(externalAddress), "textinput");

            // Reads the existing settings so that only `ServerAddress` changes. All other
            // authentication fields are carried over as they were.
            var authInfo = GetAuthTypeInformation(v1Config);
            var serverAddress = KeycloakServerAddressGenerator.GetKeycloakServerAddress(externalAddress);
            // When no address can be derived, the authentication entry is left exactly as it was;
            // it is neither cleared nor re-stamped.
            if (!string.IsNullOrWhiteSpace(serverAddress))
            {
                authInfo.ServerAddress = serverAddress;
                AddOrReplaceConfigItem(v1Config, ConfigIds.AuthTypeInformation, JsonConvert.SerializeObject(authInfo), "authtype");
            }
        }

        /// <summary>
        /// Looks up the current authentication settings in three steps. First it tries the v1 list
        /// entry, if that entry has a value. Next it tries the config reader, when one was given.
        /// Otherwise it returns a new empty instance. The result is never null.
        /// </summary>
        private AuthTypeInformation GetAuthTypeInformation(List<Config_v1> v1Config)
        {
            var existingConfig = v1Config.FirstOrDefault(x => x.ConfigId == (int)ConfigIds.AuthTypeInformation);
            if (existingConfig?.HasValue == true)
            {
                // A JSON `null` value deserialises to null here, which falls back to a new
                // instance.
                return JsonConvert.DeserializeObject<AuthTypeInformation>(existingConfig.Value) ?? new AuthTypeInformation();
            }

            // Reached only when the list has no usable entry. A null reader, or a reader returning
            // null, yields a new object.
            var configModel = _configReader?.GetConfigDirect().GetSingleConfiguration<AuthTypeInformation>(ConfigIds.AuthTypeInformation);
            return configModel ?? new AuthTypeInformation();
        }

        /// <summary>
        /// Parses the current `Connections` entry, merges v2 connections into it, and re-adds it as
        /// a new entry. Existing v1 connections that no v2 connection matches through the comparer
        /// are kept. For example, an empty `GoogleConnections` list leaves stored Google
        /// connections untouched.
        /// </summary>
        private void AddOrReplaceV2CalendarConnectionsToExistingV1ConnectionConfig(FullConfig v2Config, List<Config_v1> v1Config)
        {
            // Null elements in the list are skipped when searching for the entry.
            var connectionsConfig = v1Config.Where(c => c != null && c.ConfigId == (int)ConfigIds.Connections).FirstOrDefault();

            // Starts empty, so a missing or valueless entry behaves like a list with no
            // connections.
            List<Connection> v1Connections = [];

            if (connectionsConfig?.HasValue == true)
            {
                v1Connections = ConnectionsHelper.GetConnections(connectionsConfig.Value);
            }

            // The old entry is removed even when it had no value, so exactly one new `Connections`
            // entry is appended at the end.
            if (connectionsConfig != null)
            {
                v1Config.Remove(connectionsConfig);
            }

            var graphConnection_Count = v2Config.GraphConnections.Count;
            if (graphConnection_Count > 0)
            {
                // Each converted connection gets `Encrypt` called before it is merged, as do all
                // the other connection kinds below.
                var graphConnections = V2Conn2V1CalendarConn(v2Config);
                foreach (var calendarConnection in graphConnections)
                {
                    calendarConnection.Encrypt();
                    v1Connections.AddOrReplace(calendarConnection, _connectionComparer);
                }
            }

            var googleConnection_Count = v2Config.GoogleConnections.Count;
            if (googleConnection_Count > 0)
            {
                var googleConnections = googleToV1Connection(v2Config);
                foreach (var calendarConnection in googleConnections)
                {
                    calendarConnection.Encrypt();
                    v1Connections.AddOrReplace(calendarConnection, _connectionComparer);
                }
            }

            var ewsConnection_Count = v2Config.EwsConnections.Count;
            if (ewsConnection_Count > 0)
            {
                var ewsConnections = V2Ews2V1CalendarConn(v2Config);
                foreach (var calendarConnection in ewsConnections)
                {
                    calendarConnection.Encrypt();
                    v1Connections.AddOrReplace(calendarConnection, _connectionComparer);
                }
            }

            foreach (var ciscoMeetingServerConnection in v2Config.CiscoMeetingServerConnections)
            {
                // Starts from a deep copy of the stored meeting-server connection with the same
                // Id, so fields not set below keep their stored values. Without a match it starts
                // from a new `MCU`.
                MCU cMS = v1Connections.OfType<MCU>().FirstOrDefault(c => c.ConnectionType == ConnectionType.CiscoMCU && c.Id == ciscoMeetingServerConnection.Id)?.DeepClone() ?? new MCU();
                cMS.Id = ciscoMeetingServerConnection.Id;
                cMS.Name = ciscoMeetingServerConnection.Name;
                cMS.ConnectionType = ConnectionType.CiscoMCU;
                cMS.address = ciscoMeetingServerConnection.Address;
                cMS.username = ciscoMeetingServerConnection.Username;
                cMS.password = ciscoMeetingServerConnection.Password;
                cMS.Connected = ciscoMeetingServerConnection.Connected;
                cMS.Enabled = ciscoMeetingServerConnection.Enabled;
                cMS.AllowMultiple = ciscoMeetingServerConnection.AllowMultiple;
                // Copies the integration list rather than sharing the v2 collection.
                cMS.ApiIntegration = ciscoMeetingServerConnection.ApiIntegration.ToList();
                cMS.cdrEnableCollecting = ciscoMeetingServerConnection.CdrEnableCollecting;
                cMS.cdrTag = ciscoMeetingServerConnection.CdrTag;
                cMS.isDefault = ciscoMeetingServerConnection.IsDefault;
                cMS.masterNodeId = ciscoMeetingServerConnection.MasterNodeId;
                cMS.Encrypt();
                v1Connections.AddOrReplace(cMS, _connectionComparer);
            }

            // Webex is converted only when an activation code is present.
            if (v2Config.WebexIntegration.ActivationCode != null)
            {
                var webex = V2WebexConn2V1WebexConn(v2Config);
                if (webex != null)
                {
                    webex.Encrypt();
                    v1Connections.AddOrReplace(webex, _connectionComparer);
                }
            }

            // Gateway cloud settings count as configured when the first cloud's API URL, the
            // tenant key or the tenant secret is non-blank.
            if (IsConfiguredGatewayCloudConnection(v2Config.GatewayCloudConnection))
            {
                // Works on a deep copy so that forcing the type and integration does not change
                // `v2Config`.
                var gatewayCloudConnection = v2Config.GatewayCloudConnection.DeepClone();
                gatewayCloudConnection.ConnectionType = ConnectionType.GatewayCloud;
                // Ensures the `ClientGateway` integration is present exactly once, creating the
                // list if it is null.
                gatewayCloudConnection.ApiIntegration ??= [];

                if (!gatewayCloudConnection.ApiIntegration.Contains(APIIntegration.ClientGateway))
                {
                    gatewayCloudConnection.ApiIntegration.Add(APIIntegration.ClientGateway);
                }

                gatewayCloudConnection.Encrypt();

                // Remove any stale instance first.
                v1Connections.RemoveAll(connection => connection.ConnectionType == ConnectionType.GatewayCloud);
                // After removing every stored gateway cloud connection, this leaves exactly one in
                // the list.
                v1Connections.Add(gatewayCloudConnection);
            }

            // Every connection is serialised together into one JSON array under
            // `ConfigIds.Connections`.
            var v1ConnectionConfig = new Config_v1
            {
                ConfigId = (int)ConfigIds.Connections,
                Value = JsonConvert.SerializeObject(v1Connections),
                DataFreshness = DateTime.UtcNow,
                Type = "connections"
            };
            v1Config.Add(v1ConnectionConfig);
            return;
        }

        /// <summary>
        /// Builds one enabled calendar connection per Graph connection. Integrations are added only
        /// when the connection's Id is referenced by the one-button-to-push or join-by-id settings.
        /// </summary>
        private static List<CalendarConnectionTypeViewModel> V2Conn2V1CalendarConn(FullConfig v2Config)
        {
            List<CalendarConnectionTypeViewModel> connections = [];

            foreach (var connection in v2Config.GraphConnections)
            {
                var graphConnection = new CalendarConnectionTypeViewModel
                {
                    Enabled = true,
                    Id = connection.Id,
                    ConnectionType = GetConnectionType(connection.MicrosoftEnvironment),
                    Name = connection.Name,
                    ApiIntegration = [],
                    GraphClientId = connection.ClientId,
                    GraphTenantId = connection.TenantId,
                    GraphClientSecret = connection.ClientSecret,
                    Connected = connection.Connected
                };

                // For example, if Id "a" is referenced by both settings, `ApiIntegration` ends up
                // as [GraphServiceClient, Calendaring, JoinByIdCalendarConnection].
                SetApiIntegrationIfUsed(APIIntegration.GraphServiceClient, v2Config.OneButtonToPushConfig?.CalendarConnectionId, graphConnection, true);
                SetApiIntegrationIfUsed(APIIntegration.JoinByIdCalendarConnection, v2Config.JoinById?.GraphConnectionId, graphConnection, true);
                connections.Add(graphConnection);
            }

            return connections;
        }

        /// <summary>
        /// `Commercial` and `GCCHigh` get their own connection types; every other environment value
        /// maps to the generic `MicrosoftGraph`.
        /// </summary>
        private static ConnectionType GetConnectionType(DorviLia.Core.Integrations.MicrosoftGraph.GraphEnvironment microsoftEnvironment)
        {
            return microsoftEnvironment switch
            {
                GraphEnvironment.Commercial => ConnectionType.GraphEnvironmentCommercial,
                GraphEnvironment.GCCHigh => ConnectionType.GraphEnvironmentGCCHigh,
                _ => ConnectionType.MicrosoftGraph
            };
        }

        /// <summary>
        /// Same shape as the Graph conversion, but only the one-button-to-push reference adds
        /// integrations; join-by-id is not checked for Google connections.
        /// </summary>
        private static List<CalendarConnectionTypeViewModel> googleToV1Connection(FullConfig v2Config)
        {
            List<CalendarConnectionTypeViewModel> connections = [];

            foreach (var connection in v2Config.GoogleConnections)
            {
                var googleConnection = new CalendarConnectionTypeViewModel
                {
                    Enabled = true,
                    Id = connection.Id,
                    ConnectionType = ConnectionType.GoogleCalendar,
                    Name = connection.Name,
                    ApiIntegration = [],
                    GoogleClientId = connection.ClientId,
                    GoogleClientSecret = connection.ClientSecret,
                    GoogleRefreshToken = connection.RefreshToken,
                    GoogleUserAccountEmail = connection.Email,
                    Connected = connection.Connected
                };

                // The `GraphServiceClient` integration is also what marks a Google connection as
                // the push calendar connection.
                SetApiIntegrationIfUsed(APIIntegration.GraphServiceClient, v2Config.OneButtonToPushConfig?.CalendarConnectionId, googleConnection, true);
                connections.Add(googleConnection);
            }

            return connections;
        }

        /// <summary>
        /// Converts EWS connections the same way as Google ones, tagging only the connection chosen
        /// for one-button-to-push.
        /// </summary>
        private static List<CalendarConnectionTypeViewModel> V2Ews2V1CalendarConn(FullConfig v2Config)
        {
            List<CalendarConnectionTypeViewModel> connections = [];

            foreach (var connection in v2Config.EwsConnections)
            {
                var ewsConnection = new CalendarConnectionTypeViewModel
                {
                    Enabled = true,
                    Id = connection.Id,
                    ConnectionType = ConnectionType.ExchangeWebServices,
                    Name = connection.Name,
                    ApiIntegration = [],
                    EwsUrl = connection.EwsUrl,
                    EwsUsername = connection.EwsUsername,
                    EwsDomain = connection.EwsDomain,
                    EwsPassword = connection.EwsPassword,
                    Connected = connection.Connected
                };

                SetApiIntegrationIfUsed(APIIntegration.GraphServiceClient, v2Config.OneButtonToPushConfig?.CalendarConnectionId, ewsConnection, true);
                connections.Add(ewsConnection);
            }

            return connections;
        }

        /// <summary>
        /// Produces the v1 Webex connection with `Enabled` and `Connected` both taken from the
        /// nullable `Connected` flag, where null means false.
        /// </summary>
        private static WebexConnection? V2WebexConn2V1WebexConn(FullConfig v2Config)
        {
            if (v2Config.WebexIntegration == null)
                return null;

            // No copy is made here; the properties set below apply to whatever object this
            // assignment yields.
            WebexConnection v1Connection = v2Config.WebexIntegration;
            v1Connection.Enabled = v2Config.WebexIntegration.Connected ?? false;
            v1Connection.Connected = v2Config.WebexIntegration.Connected ?? false;

            // Replaces any existing integrations so the list holds only `WebexAPI`.
            if (v1Connection.ApiIntegration != null)
            {
                v1Connection.ApiIntegration.Clear();
                v1Connection.ApiIntegration.Add(APIIntegration.WebexAPI);
            }
            else
            {
                v1Connection.ApiIntegration = [APIIntegration.WebexAPI];
            }

            v1Connection.ConnectionType = ConnectionType.Webex;
            return v1Connection;
        }

        /// <summary>
        /// Uses only the first gateway cloud's URL; later clouds are ignored. A null connection or
        /// null nested parts count as not configured.
        /// </summary>
        private static bool IsConfiguredGatewayCloudConnection(GatewayCloudConnection? gatewayCloudConnection)
        {
            var apiUrl = gatewayCloudConnection?.GatewayClouds?.FirstOrDefault()?.APIUrl;
            return !string.IsNullOrWhiteSpace(apiUrl) ||
                !string.IsNullOrWhiteSpace(gatewayCloudConnection?.GatewaySecurity?.GatewayTenantKey) ||
                !string.IsNullOrWhiteSpace(gatewayCloudConnection?.GatewaySecurity?.GatewayTenantSecret);
        }

        /// <summary>
        /// Adds `apiIntegrationId` when `graphId` equals the connection's Id, and optionally
        /// ensures `Calendaring` is present too. No match leaves the list unchanged.
        /// </summary>
        private static void SetApiIntegrationIfUsed(APIIntegration apiIntegrationId, string? graphId, CalendarConnectionTypeViewModel calendarConnection, bool ensureCalendarEnum = false)
        {
            if (graphId == calendarConnection.Id)
            {
                // No duplicate check is made for this value. Callers start from an empty list and
                // pass a different integration on each call.
                calendarConnection.ApiIntegration.Add(apiIntegrationId);

                // `Calendaring` is added at most once, however many matching calls are made.
                if (ensureCalendarEnum && !calendarConnection.ApiIntegration.Contains(APIIntegration.Calendaring))
                {
                    calendarConnection.ApiIntegration.Add(APIIntegration.Calendaring);
                }
            }
        }

        /// <summary>
        /// Buffer minutes are stored as JSON numbers. The `HPPolyConnectorPassword` is passed
        /// through `EncryptionHelper.tryEncrypt` before being stored as a JSON string.
        /// </summary>
        private void AddOrReplaceConvertedV2EwsEmulator(FullConfig v2Config, List<Config_v1> v1Config)
        {
            AddOrReplaceConfigItem(v1Config, ConfigIds.StartBufferMinutes, JsonConvert.SerializeObject(v2Config.OneButtonToPushConfig.StartBufferMinutes), "number");
            AddOrReplaceConfigItem(v1Config, ConfigIds.EndBufferMinutes, JsonConvert.SerializeObject(v2Config.OneButtonToPushConfig.EndBufferMinutes), "number");
            AddOrReplaceConfigItem(v1Config, ConfigIds.EWSEmulatorEnabled, JsonConvert.SerializeObject(v2Config.OneButtonToPushConfig.EWSEmulatorEnabled), "checkbox");

            AddOrReplaceConfigItem(v1Config, ConfigIds.HPPolyConnectorPassword, JsonConvert.SerializeObject(EncryptionHelper.tryEncrypt(v2Config.OneButtonToPushConfig.HPPolyConnectorPassword)), "password");
            // This flag is always written as true, whatever the v2 settings contain.
            AddOrReplaceConfigItem(v1Config, ConfigIds.HPPolyConnectorCustomScript, JsonConvert.SerializeObject(true), "checkbox");
        }

        /// <summary>
        /// The certificate PFX text and password both pass through `tryEncrypt` before storage; the
        /// auto-generate flag is stored as a plain boolean.
        /// </summary>
        private void AddOrReplaceConvertedV2TeamsCertificateConfig(FullConfig v2Config, List<Config_v1> v1Config)
        {
            AddOrReplaceConfigItem(v1Config, ConfigIds.TeamsCertificateRootPfxBase64, JsonConvert.SerializeObject(EncryptionHelper.tryEncrypt(v2Config.TeamsCertificateConfig.RootCertificatePfxBase64)), "multilinetextinput");
            AddOrReplaceConfigItem(v1Config, ConfigIds.TeamsCertificateRootPassword, JsonConvert.SerializeObject(EncryptionHelper.tryEncrypt(v2Config.TeamsCertificateConfig.RootCertificatePassword)), "password");
            AddOrReplaceConfigItem(v1Config, ConfigIds.TeamsCertificateAutoGenerate, JsonConvert.SerializeObject(v2Config.TeamsCertificateConfig.AutoGenerateCertificates), "checkbox");
        }

        /// <summary>
        /// A missing proxy section is treated as a default `NetworkProxyConfig`, so every proxy
        /// entry is always rewritten.
        /// </summary>
        private void AddOrReplaceConvertedV2NetworkProxy(FullConfig v2Config, List<Config_v1> v1Config)
        {
            var networkProxy = v2Config.NetworkProxy ?? new NetworkProxyConfig();

            // Null strings are stored as an empty JSON string, so the entries never hold a JSON
            // null.
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyServerUrl, JsonConvert.SerializeObject(networkProxy.ServerAddress ?? string.Empty), "textinput");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyServerPort, JsonConvert.SerializeObject(networkProxy.ServerPort ?? string.Empty), "textinput");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyServerUsername, JsonConvert.SerializeObject(networkProxy.ServerUsername ?? string.Empty), "textinput");
            // The password is passed through `tryEncrypt` before serialising, even when it is
            // empty.
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyServerPassword, JsonConvert.SerializeObject(EncryptionHelper.tryEncrypt(networkProxy.ServerPassword ?? string.Empty)), "password");

            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyForOnPremDevices, JsonConvert.SerializeObject(networkProxy.UseForOnPremDevices), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyForCalendaringAPI, JsonConvert.SerializeObject(networkProxy.UseForCalendarApi), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyForCiscoMCU, JsonConvert.SerializeObject(networkProxy.UseForMcu), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyForLicense, JsonConvert.SerializeObject(networkProxy.UseForLicenseAndUpgrades), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyForWebexAPI, JsonConvert.SerializeObject(networkProxy.UseForWebexApi), "checkbox");
            AddOrReplaceConfigItem(v1Config, ConfigIds.ProxyForConnectAPI, JsonConvert.SerializeObject(networkProxy.UseForConnectApi), "checkbox");
        }

        /// <summary>
        /// Missing certificate fields default to empty strings, except `certResult`, which is
        /// copied as-is and may be null.
        /// </summary>
        private void AddOrReplaceConvertedV2CertificateConfig(FullConfig v2Config, List<Config_v1> v1Config)
        {
            var nginxModel = new NginxCertificateViewModel
            {
                pemCertificate = v2Config.CertificateConfig?.pemCertificate ?? string.Empty,
                pemPrivateKey = v2Config.CertificateConfig?.pemPrivateKey ?? string.Empty,
                passPhrase = v2Config.CertificateConfig?.passPhrase ?? string.Empty,
                certResult = v2Config.CertificateConfig?.certResult
            };
            // `Encrypt` runs on the view model before it is serialised, so the stored JSON holds
            // its post-`Encrypt` form.
            nginxModel.Encrypt();
            AddOrReplaceConfigItem(v1Config, ConfigIds.NginxCertificate, JsonConvert.SerializeObject(nginxModel), "generatecertificate");
        }

        /// <summary>
        /// Serialises only the join-by-id groups; the Graph connection reference is handled in the
        /// connection merge.
        /// </summary>
        private void AddOrReplaceConvertedV2JoinById(FullConfig v2Config, List<Config_v1> v1Config)
        {
            var joinById = new Config_v1
            {
                ConfigId = (int)ConfigIds.JoinByIdGroups,
                Value = JsonConvert.SerializeObject(v2Config.JoinById.JoinByIdGroups),
                DataFreshness = DateTime.UtcNow,
                Type = "groupselector"
            };

            AddOrReplaceConfigItem(v1Config, joinById);
        }

        /// <summary>
        /// Derives room entries from video systems and writes both the room list and the
        /// video-system list.
        /// </summary>
        private void AddOrReplaceConvertedV2VideoSystemsAndRooms(FullConfig v2Config, List<Config_v1> v1Config)
        {
            List<RoomsViewModel> rooms = [];
            foreach (VideoSystemVM videoSystem in v2Config.VideoSystems)
            {
                // Recomputes `DialOption` on the v2 object itself, so the serialised video systems
                // below include it.
                if (videoSystem.ConnectivityType is not null)
                    videoSystem.DialOption = VideoSystemConnectivityMapper.ToDialOption(videoSystem);

                // A video system with a room address yields one room that links only to that
                // system. Without an address, any stale `RoomID` is cleared.
                if (!string.IsNullOrEmpty(videoSystem.RoomAddress))
                {
                    // An existing `RoomID` is kept. A missing one gets a new GUID that persists
                    // only through the serialised list below.
                    videoSystem.RoomID ??= Guid.NewGuid().ToString();
                    rooms.Add(new RoomsViewModel
                    {
                        UniqueId = videoSystem.RoomID,
                        Address = videoSystem.RoomAddress,
                        Name = videoSystem.RoomName,
                        Enabled = videoSystem.Enabled,
                        LobbyBypass = videoSystem.LobbyEnabled,
                        VmrPoolId = videoSystem.VmrPoolId,
                        VideoSytemsIds = [videoSystem.UniqueId]
                    });
                }
                else
                    videoSystem.RoomID = null;
            }

            // The room list is written under `JoinByIdVidRooms`; an empty list is stored as `[]`.
            var joinById = new Config_v1
            {
                ConfigId = (int)ConfigIds.JoinByIdVidRooms,
                Value = JsonConvert.SerializeObject(rooms),
                DataFreshness = DateTime.UtcNow,
                Type = "joinrooms"
            };
            AddOrReplaceConfigItem(v1Config, joinById);

            // Serialised after the loop so the stored systems carry the updated `RoomID` and
            // `DialOption` values.
            var videoSystems = new Config_v1
            {
                ConfigId = (int)ConfigIds.VideoSystems,
                Value = JsonConvert.SerializeObject(v2Config.VideoSystems, _videoSystemsJsonSettings),
                DataFreshness = DateTime.UtcNow,
                Type = "videosystems"
            };

            AddOrReplaceConfigItem(v1Config, videoSystems);
        }

        /// <summary>
        /// Wraps a pre-serialised value and type name in a new entry stamped with the current UTC
        /// time.
        /// </summary>
        private void AddOrReplaceConfigItem(List<Config_v1> v1Config, ConfigIds configId, string value, string type)
        {
            AddOrReplaceConfigItem(v1Config, new Config_v1
            {
                ConfigId = (int)configId,
                Value = value,
                DataFreshness = DateTime.UtcNow,
                Type = type
            });
        }

        /// <summary>
        /// Replaces by `ConfigId`. If the list already held duplicates, only the first is removed;
        /// the new item is always appended at the end.
        /// </summary>
        private void AddOrReplaceConfigItem(List<Config_v1> v1Config, Config_v1 v1NewItem)
        {
            var configToRemove = v1Config.FirstOrDefault(x => x.ConfigId == v1NewItem.ConfigId);
            if (configToRemove != null)
            {
                v1Config.Remove(configToRemove);
            }

            v1Config.Add(v1NewItem);
        }

        /// <summary>
        /// Shared across instances; passed only when serialising video systems, so their JSON
        /// follows the contract this resolver produces for `VideoSystemVM` and
        /// `VideoSystemViewModel`.
        /// </summary>
        private static readonly JsonSerializerSettings _videoSystemsJsonSettings = new()
        {
            ContractResolver = new UpcastingContractResolver<VideoSystemVM, VideoSystemViewModel>()
        };
    }
}
