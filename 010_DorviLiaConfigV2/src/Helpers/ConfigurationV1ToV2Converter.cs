/*
 * Rebuilds a V2 FullConfig from the flat list of V1 database config rows, where each row holds
 * JSON text keyed by a ConfigIds number. RefreshV2FromV1 runs a fixed sequence of per-area
 * converters. Each converter reads rows through one of two helpers. GetFromConfigV1_Value falls
 * back to the row's DefaultValue and lets deserialization errors escape. GetConfigV1OfType reads
 * only rows with HasValue set and logs and swallows errors. Depending on the area, a converter
 * replaces a whole V2 section, clears and refills a list, edits an existing V2 object in place, or
 * merges by id so that V2 objects still present in V1 keep their identity.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations.MicrosoftGraph;
using System;
using System.Collections.Generic;
using System.Linq;
using RoomsViewModel = DorviLia.Appliance.Core.Library.Config.Models.RoomsViewModel;

namespace DorviLia.ConfigV2.Helpers
{
    /// <summary>
    /// Holds no state besides the injected logger, so one instance can convert any number of
    /// configs; every result is written into the FullConfig passed to RefreshV2FromV1.
    /// </summary>
    public class ConfigurationV1ToV2Converter : IConfigurationV1ToV2Converter
    {
        ILogger<ConfigurationV1ToV2Converter> log;
        public ConfigurationV1ToV2Converter(ILogger<ConfigurationV1ToV2Converter> logger)
        {
            log = logger;
        }

        /// <summary>
        /// Order matters in places: ConvertV1CalendarConnections writes JoinById.GraphConnectionId
        /// and OneButtonToPushConfig.CalendarConnectionId. The later steps ConvertV1JoinByIdGroups
        /// and ConvertV1EwsEmulator edit other members of those same objects rather than replacing
        /// them, so those ids survive. v2Config and the sections edited in place (JoinById,
        /// OneButtonToPushConfig, TeamsCertificateConfig, VideoSystems, the connection and template
        /// lists) are dereferenced directly and so must already exist.
        /// </summary>
        public void RefreshV2FromV1(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig v2Config)
        {
            ConvertV1AdvancedConfig(v1Config, v2Config);
            ConvertV1EmailTemplates(v1Config, v2Config);
            // VMR pools are replaced wholesale, not merged. A missing, unset or unreadable row
            // yields an empty list. Pools are stored by ascending Priority: priorities 3, 1, 2
            // become 1, 2, 3, and equal priorities keep their V1 order because OrderBy is stable.
            v2Config.VmrPools.Clear();
            v2Config.VmrPools.AddRange((GetConfigV1OfType<List<VmrPoolViewModel>>(v1Config, ConfigIds.VmrPools) ?? new List<VmrPoolViewModel>()).OrderBy(p => p.Priority));
            ConvertV1CalendarConnections(v1Config, v2Config);
            ConvertV1CiscoMeetingServerConnections(v1Config, v2Config);
            ConvertV1WebexConnection(v1Config, v2Config);
            ConvertV1GatewayCloudConnection(v1Config, v2Config);
            ConvertV1JoinByIdGroups(v1Config, v2Config);
            ConvertV1RoomsAndVideoSystems(v1Config, v2Config);
            ConvertV1EwsEmulator(v1Config, v2Config);
            ConvertV1CalendarSync(v1Config, v2Config);
            ConvertV1ConferenceSettings(v1Config, v2Config);
            ConvertV1DialIn(v1Config, v2Config);
            // ControlService is rebuilt on every refresh; a missing row gives Enabled false
            // because GetFromConfigV1_Value returns default(bool).
            v2Config.ControlService = new ControlServiceConfig()
            {
                Enabled = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.ControlServiceEnabled),
            };
            ConvertV1CiscoVideoSystems(v1Config, v2Config);

            //Network
            ConvertV1NetworkProxy(v1Config, v2Config);
            ConvertV1CertificateConfig(v1Config, v2Config);
            ConvertV1TeamsCertificateConfig(v1Config, v2Config);
            ConvertV1ExternalAddressConfig(v1Config, v2Config);
        }

        /// <summary>
        /// Replaces DialIn entirely. Flags read as bool become false when their row is absent or
        /// empty. SendAtStartBuffer and Organizer are read as bool?, so a missing row or a stored
        /// JSON null falls back to true. MinutesBeforeStart falls back to 10 in the same way.
        /// </summary>
        private void ConvertV1DialIn(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig v2Config)
        {
            v2Config.DialIn = new DialInConfig
            {
                SendAtStartBuffer = GetFromConfigV1_Value<bool?>(v1Config, ConfigIds.DialInsEnableSendOnBuffer) ?? true,
                InternalGuests = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForInternalGuests),
                InternalGuestsSkype = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForInternalGuestsSkype),
                InternalGuestsStaticVmr = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForInternalGuestsStaticVmr),
                ExternalGuests = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForExternalGuests),
                ExternalGuestsSkype = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForExternalGuestsSkype),
                ExternalGuestsStaticVmr = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForExternalGuestsStaticVmr),
                Organizer = GetFromConfigV1_Value<bool?>(v1Config, ConfigIds.DialInsSendForOrganizer) ?? true,
                OrganizerSkype = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForOrganizerSkype),
                OrganizerStaticVmr = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsSendForOrganizerStaticVmr),
                MinutesBeforeStart = GetFromConfigV1_Value<int?>(v1Config, ConfigIds.DialInsMinutesStart) ?? 10,
                UpdateSendersCalendar = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsEnableUpdateCalendar),
                OrganizerWebex = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsOrganizerWebex),
                InternalGuestsWebex = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsInternalGuestsWebex),
                ExternalGuestsWebex = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsExternalGuestsWebex),
                OrganizerZoom = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsOrganizerZoom),
                InternalGuestsZoom = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsInternalGuestsZoom),
                ExternalGuestsZoom = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsExternalGuestsZoom),
                InsertConnectInviteTemplate = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.DialInsInsertConnectInviteTemplate),
            };
        }

        /// <summary>
        /// Replaces ConferenceSettings; every text and number has a built-in fallback used when its
        /// row is missing, empty or JSON null. EndOfConferenceWarningsAreRelativeTo is an int in V1
        /// but a string in V2, so a stored 2 becomes "2" and a missing value becomes "1".
        /// ShowWarningsBeforeMinutes stays a comma-separated string.
        /// </summary>
        private void ConvertV1ConferenceSettings(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig v2Config)
        {
            v2Config.ConferenceSettings = new ConferenceSettings
            {
                Enabled = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.ConferenceControlEnabled),
                EndWarningText = GetFromConfigV1_Value<string>(v1Config, ConfigIds.ConferenceControlEndWarningText) ?? "The conference ends in {0} minute(s)",
                EndingText = GetFromConfigV1_Value<string>(v1Config, ConfigIds.ConferenceControlEndingText) ?? "The conference has ended",
                CancelledText = GetFromConfigV1_Value<string>(v1Config, ConfigIds.ConferenceControlCanceledText) ?? "The conference has been canceled",
                MessageDisplayDurationSeconds = GetFromConfigV1_Value<int?>(v1Config, ConfigIds.ConferenceControlMessageDisplayedSeconds) ?? 30,
                MessageDisplayModeInVideo = GetFromConfigV1_Value<bool?>(v1Config, ConfigIds.ConferenceControlMessageDisplayedInVideo) ?? true,
                MessageDisplayModeInChat = GetFromConfigV1_Value<bool?>(v1Config, ConfigIds.ConferenceControlMessageDisplayedInChat) ?? true,
                ShowWarningsBeforeMinutes = GetFromConfigV1_Value<string>(v1Config, ConfigIds.ConferenceControlShowWarningsBeforeMinutes) ?? "1,3,5,10",
                EndOfConferenceWarningsAreRelativeTo = (GetFromConfigV1_Value<int?>(v1Config, ConfigIds.ConferenceControlEndOfConferenceWarningsAreRelativeTo) ?? 1).ToString(),
                MeetingManagerDisplayName = GetFromConfigV1_Value<string>(v1Config, ConfigIds.ConferenceControlMeetingManagerDisplayName) ?? "Meeting Manager",
            };
        }

        /// <summary>
        /// Rebuilds EmailTemplates from the catalog, so only templates listed in
        /// EmailTemplateCatalog.Definitions are carried over, in catalog order. A definition
        /// without any V1 row is skipped rather than added empty.
        /// </summary>
        private static void ConvertV1EmailTemplates(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig v2Config)
        {
            v2Config.EmailTemplates.Clear();
            foreach (var definition in EmailTemplateCatalog.Definitions)
            {
                Config.Library.Models.DatabaseModels.Config v1 = v1Config.FirstOrDefault(c => c.ConfigId == (int)definition.ConfigId);
                if (v1 != null)
                {
                    // An unset row falls back to DefaultValue. The stored text is itself a JSON
                    // string literal, so it is deserialized as string to remove the surrounding
                    // quotes and escapes. A null or empty result becomes an empty Html. Parse
                    // errors here are not caught.
                    string json = v1.HasValue ? v1.Value : v1.DefaultValue;
                    v2Config.EmailTemplates.Add(new EmailTemplate
                    {
                        ConfigId = definition.ConfigId,
                        Html = !string.IsNullOrEmpty(json) ? (JsonConvert.DeserializeObject<string>(json) ?? string.Empty) : string.Empty
                    });
                }
            }
        }

        /// <summary>
        /// Replaces the CMS connection list with the V1 Connections entries whose ConnectionType is
        /// CISCO_MCU. The same Connections row is also read by the calendar, Webex and gateway
        /// readers, each as its own type, and filtered by kind.
        /// </summary>
        private void ConvertV1CiscoMeetingServerConnections(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            List<MCU> listOfV1ConnectionsOfType = GetConfigV1OfType<List<MCU>>(v1Config, ConfigIds.Connections) ?? new List<MCU>();

            configV2.CiscoMeetingServerConnections.Clear();

            foreach (var v1Connection in listOfV1ConnectionsOfType.Where(c => c.ConnectionType == ConnectionType.CISCO_MCU))
            {
                configV2.CiscoMeetingServerConnections.Add(new CiscoMeetingServerConnection
                {
                    Id = v1Connection.Id,
                    Name = v1Connection.Name,
                    Address = v1Connection.address,
                    Username = v1Connection.username,
                    Password = v1Connection.password,
                    Connected = v1Connection.Connected,
                    Enabled = v1Connection.Enabled,
                    AllowMultiple = v1Connection.AllowMultiple,
                    ApiIntegration = v1Connection.ApiIntegration ?? new List<APIIntegration>(),
                    CdrEnableCollecting = v1Connection.cdrEnableCollecting,
                    CdrTag = v1Connection.cdrTag ?? string.Empty,
                    IsDefault = v1Connection.isDefault,
                    MasterNodeId = v1Connection.masterNodeId ?? string.Empty,
                });
            }
        }

        /// <summary>
        /// PushTlsVerify falls back to 0 and PreserveExistingBookings to false when their rows are
        /// missing or empty.
        /// </summary>
        private void ConvertV1CiscoVideoSystems(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig v2Config)
        {
            v2Config.CiscoVideoSystems = new CiscoVideoSystemsConfig
            {
                PushTlsVerify = GetFromConfigV1_Value<int?>(v1Config, ConfigIds.DeviceTlsVerify) ?? 0,
                PreserveExistingBookings = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.CiscoPreserveNonSynergyBookings),
            };
        }

        /// <summary>
        /// Missing rows give a 90-day sync window refreshed every 30 days.
        /// </summary>
        private void ConvertV1CalendarSync(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            configV2.CalendarSync = new CalendarSyncConfig
            {
                WindowSizeDays = GetFromConfigV1_Value<int?>(v1Config, ConfigIds.CalendarSyncConfigWindowSizeInDays) ?? 90,
                RefreshIntervalDays = GetFromConfigV1_Value<int?>(v1Config, ConfigIds.CalendarSyncRefreshIntervalInDays) ?? 30
            };
        }

        /// <summary>
        /// Advanced keys are copied as they are, replacing whatever V2 held. If the row is absent,
        /// lacks HasValue or fails to parse, V2 ends up with no advanced keys at all.
        /// </summary>
        private void ConvertV1AdvancedConfig(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig v2Config)
        {
            List<AdvancedconfigItem> keys = GetConfigV1OfType<List<AdvancedconfigItem>>(v1Config, ConfigIds.AdvancedconfigItems) ?? new List<AdvancedconfigItem>();
            v2Config.AdvancedKeys.Clear();
            v2Config.AdvancedKeys.AddRange(keys);
        }
        /// <summary>
        /// Only a row with HasValue counts here; its DefaultValue is not consulted, and an unset
        /// value becomes an empty string.
        /// </summary>
        private void ConvertV1ExternalAddressConfig(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            configV2.ExternalAddress = GetConfigV1OfType<string>(v1Config, ConfigIds.ExternalAddress) ?? string.Empty;
        }

        /// <summary>
        /// Merges Graph, Google and EWS connections into V2 by Id. Existing entries are updated in
        /// place and new ones are appended. V2 connections no longer present in V1 are not removed.
        /// Graph is processed first, then Google, then EWS; that order decides which connection
        /// ParseApiIntegrations keeps when several claim the same integration.
        /// </summary>
        private void ConvertV1CalendarConnections(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            if (v1Config != null && v1Config.Any())
            {
                List<CalendarConnectionTypeViewModel> allConnections = GetFromConfigV1_graphCalendarConnections(v1Config);
                if (allConnections != null)
                {
                    List<CalendarConnectionTypeViewModel> graphConnections = allConnections.Where(c => IsGraphConnectionType(c.ConnectionType)).ToList();
                    if (graphConnections != null && graphConnections.Any())
                    {
                        foreach (var v1Connection in graphConnections)
                        {
                            UpdateOrCreateV2GraphConnectionFromV1(v1Connection, configV2);
                        }
                    }

                    List<CalendarConnectionTypeViewModel> googleConnections = allConnections.Where(c => c.ConnectionType == ConnectionType.GOOGLE_CALENDAR).ToList();
                    if (googleConnections != null && googleConnections.Any())
                    {
                        foreach (var v1Connection in googleConnections)
                        {
                            UpdateOrCreateV2GoogleConnectionFromV1(v1Connection, configV2);
                        }
                    }

                    List<CalendarConnectionTypeViewModel> ewsConnections = allConnections.Where(c => c.ConnectionType == ConnectionType.EWS).ToList();
                    if (ewsConnections != null && ewsConnections.Any())
                    {
                        foreach (var v1Connection in ewsConnections)
                        {
                            UpdateOrCreateV2EwsConnectionFromV1(v1Connection, configV2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the V2 Graph connection with the same Id. If one is found, its fields are
        /// overwritten so V2-only members on it survive. Otherwise a new object is filled and
        /// appended after its fields are set.
        /// </summary>
        private static void UpdateOrCreateV2GraphConnectionFromV1(CalendarConnectionTypeViewModel v1, FullConfig configV2)
        {
            GraphConnection connectionToUpdate = configV2.GraphConnections.Where(c => c.Id == v1.Id).FirstOrDefault();
            bool updatingExisting = connectionToUpdate != null;

            if (!updatingExisting)
            {
                //This is a new connection
                connectionToUpdate = new GraphConnection();
            }

            if (connectionToUpdate != null)
            {
                connectionToUpdate.Id = v1.Id;
                connectionToUpdate.Name = v1.Name;
                connectionToUpdate.ClientId = v1.GraphClientId;
                connectionToUpdate.TenantId = v1.GraphTenantId;
                connectionToUpdate.ClientSecret = v1.GraphClientSecret;
                // The V1 connection kind selects the cloud: GraphGlobal and GraphChina map
                // directly, and plain GRAPH maps to Legacy.
                connectionToUpdate.MicrosoftEnvironment = GetMicrosoftEnvironment(v1.ConnectionType);
                connectionToUpdate.Connected = v1.Connected;


                if (!updatingExisting)
                {
                    //New Connection! Add it
                    configV2.GraphConnections.Add(connectionToUpdate);
                }
            }

            // Runs for every connection, new or updated, after it has been stored in V2.
            ParseApiIntegrations(v1, configV2);
        }

        /// <summary>
        /// Same update-or-append pattern as the Graph version, copying the OAuth client id and
        /// secret, the refresh token and the account email.
        /// </summary>
        private static void UpdateOrCreateV2GoogleConnectionFromV1(CalendarConnectionTypeViewModel v1, FullConfig configV2)
        {
            GoogleCalendarWithUserAccount connectionToUpdate = configV2.GoogleConnections.Where(c => c.Id == v1.Id).FirstOrDefault();
            bool updatingExisting = connectionToUpdate != null;

            if (!updatingExisting)
            {
                //This is a new connection
                connectionToUpdate = new GoogleCalendarWithUserAccount();
            }

            if (connectionToUpdate != null)
            {
                connectionToUpdate.Id = v1.Id;
                connectionToUpdate.Name = v1.Name;
                connectionToUpdate.ClientId = v1.GoogleClientId;
                connectionToUpdate.ClientSecret = v1.GoogleClientSecret;
                connectionToUpdate.RefreshToken = v1.GoogleRefreshToken;
                connectionToUpdate.Email = v1.GoogleUserAccountEmail;
                connectionToUpdate.Connected = v1.Connected;

                if (!updatingExisting)
                {
                    //New Connection! Add it
                    configV2.GoogleConnections.Add(connectionToUpdate);
                }
            }

            ParseApiIntegrations(v1, configV2);
        }

        /// <summary>
        /// GetFromConfigV1_graphCalendarConnections admits the same three kinds. A kind added in
        /// only one of the two places would either be read but never converted, or never be read at
        /// all.
        /// </summary>
        private static bool IsGraphConnectionType(ConnectionType connectionType)
        {
            return connectionType == ConnectionType.GRAPH || connectionType == ConnectionType.GraphGlobal || connectionType == ConnectionType.GraphChina;
        }

        /// <summary>
        /// Every kind other than GraphGlobal and GraphChina, including GRAPH, yields Legacy.
        /// </summary>
        private static GraphEnvironment GetMicrosoftEnvironment(ConnectionType connectionType)
        {
            return connectionType switch
            {
                ConnectionType.GraphGlobal => GraphEnvironment.Global,
                ConnectionType.GraphChina => GraphEnvironment.China,
                _ => GraphEnvironment.Legacy,
            };
        }

        /// <summary>
        /// Same update-or-append pattern as the Graph version, copying URL, username, domain and
        /// password.
        /// </summary>
        private static void UpdateOrCreateV2EwsConnectionFromV1(CalendarConnectionTypeViewModel v1, FullConfig configV2)
        {
            EwsConnection connectionToUpdate = configV2.EwsConnections.Where(c => c.Id == v1.Id).FirstOrDefault();
            bool updatingExisting = connectionToUpdate != null;

            if (!updatingExisting)
            {
                //This is a new connection
                connectionToUpdate = new EwsConnection();
            }

            if (connectionToUpdate != null)
            {
                connectionToUpdate.Id = v1.Id;
                connectionToUpdate.Name = v1.Name;
                connectionToUpdate.EwsUrl = v1.EwsUrl;
                connectionToUpdate.EwsUsername = v1.EwsUsername;
                connectionToUpdate.EwsDomain = v1.EwsDomain;
                connectionToUpdate.EwsPassword = v1.EwsPassword;
                connectionToUpdate.Connected = v1.Connected;

                if (!updatingExisting)
                {
                    //New Connection! Add it
                    configV2.EwsConnections.Add(connectionToUpdate);
                }
            }

            ParseApiIntegrations(v1, configV2);
        }

        /// <summary>
        /// Points V2 features at a calendar connection by its Id, whatever its calendar kind. A
        /// connection listing ROOMBOOKING becomes JoinById.GraphConnectionId, and one listing
        /// ONEBUTTON becomes OneButtonToPushConfig.CalendarConnectionId. Each call overwrites the
        /// previous id, so with two ROOMBOOKING connections the last one processed wins. If no
        /// connection lists an integration, the V2 id keeps its earlier value.
        /// </summary>
        private static void ParseApiIntegrations(CalendarConnectionTypeViewModel v1, FullConfig configV2)
        {
            if (v1.ApiIntegration.Contains(APIIntegration.ROOMBOOKING)) //RoomBooking
            {
                configV2.JoinById.GraphConnectionId = v1.Id;
            }

            if (v1.ApiIntegration.Contains(APIIntegration.ONEBUTTON)) //OneButton
            {
                configV2.OneButtonToPushConfig.CalendarConnectionId = v1.Id;
            }
        }

        /// <summary>
        /// Takes the first connection of kind WEBEX among those listing GATEWAY_CLOUD_MANAGEMENT.
        /// If V2 already has a Webex integration, its fields are overwritten in place; otherwise
        /// the deserialized V1 object itself becomes the V2 integration. When V1 has no such
        /// connection, PopulateV2WebexConfig runs with null and resets the existing integration to
        /// empty values.
        /// </summary>
        private void ConvertV1WebexConnection(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            if (v1Config != null && v1Config.Any())
            {
                List<WebexManifestConnection> allConnections = GetFromConfigV1_webexManifestConnection(v1Config);
                if (allConnections != null && allConnections.Any())
                {
                    var v1ConnectionWebex = allConnections
                        .Where(c => c.ConnectionType == ConnectionType.WEBEX)
                        .FirstOrDefault();
                    if (v1ConnectionWebex != null)
                    {
                        if (configV2.WebexIntegration != null)
                        {
                            PopulateV2WebexConfig(v1ConnectionWebex, configV2);
                        }
                        else
                        {
                            configV2.WebexIntegration = v1ConnectionWebex;
                        }
                        return;
                    }
                }
            }

            PopulateV2WebexConfig(null, configV2);
        }

        /// <summary>
        /// Each field is read with null-conditional access, so a null source resets the
        /// integration: numbers become 0, flags false, strings and Id null, and ConnectionType the
        /// enum's zero value.
        /// </summary>
        private void PopulateV2WebexConfig(WebexManifestConnection v1ConnectionWebex, FullConfig v2Config)
        {
            v2Config.WebexIntegration.manifestVersion = v1ConnectionWebex?.manifestVersion ?? 0;
            v2Config.WebexIntegration.isFedramp = v1ConnectionWebex?.isFedramp ?? false;
            v2Config.WebexIntegration.ActivationCode = v1ConnectionWebex?.ActivationCode;
            v2Config.WebexIntegration.webexClientId = v1ConnectionWebex?.webexClientId;
            v2Config.WebexIntegration.webexClientSecret = v1ConnectionWebex?.webexClientSecret;
            v2Config.WebexIntegration.refreshToken = v1ConnectionWebex?.refreshToken;
            v2Config.WebexIntegration.UsingManifestFile = v1ConnectionWebex?.UsingManifestFile ?? false;
            v2Config.WebexIntegration.Id = v1ConnectionWebex?.Id;
            v2Config.WebexIntegration.Name = v1ConnectionWebex?.Name;
            v2Config.WebexIntegration.ConnectionType = v1ConnectionWebex?.ConnectionType ?? 0;
            v2Config.WebexIntegration.AllowMultiple = v1ConnectionWebex?.AllowMultiple ?? false;
            v2Config.WebexIntegration.Connected = v1ConnectionWebex?.Connected ?? false;
            v2Config.WebexIntegration.Enabled = v1ConnectionWebex?.Enabled ?? false;
            // The list is cleared before refilling so repeated refreshes do not accumulate
            // duplicates. It is created only when there is something to add, so a null list stays
            // null when V1 has none.
            v2Config.WebexIntegration.ApiIntegration?.Clear();
            if (v1ConnectionWebex?.ApiIntegration != null)
            {
                v2Config.WebexIntegration.ApiIntegration ??= new();
                v2Config.WebexIntegration.ApiIntegration.AddRange(v1ConnectionWebex.ApiIntegration);
            }
        }

        /// <summary>
        /// Uses the first V1 connection that is of kind GATEWAY_CLOUD and lists SCC_MANAGEMENT.
        /// When there is none, the V2 connection is still created if needed and reset to defaults.
        /// </summary>
        private void ConvertV1GatewayCloudConnection(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            if (v1Config != null && v1Config.Any())
            {
                List<GatewayCloudConnection> allConnections = GetFromConfigV1_gatewayCloudConnection(v1Config);
                var v1GatewayConnection = allConnections?.FirstOrDefault();
                if (v1GatewayConnection != null)
                {
                    PopulateV2GatewayCloudConnection(v1GatewayConnection, configV2);
                    return;
                }
            }

            PopulateV2GatewayCloudConnection(null, configV2);
        }

        /// <summary>
        /// Unlike the Webex version, this creates GatewayCloudConnection when it is missing.
        /// GatewayType falls back to an empty string, and GatewayClouds and GatewaySecurity fall
        /// back to new empty objects rather than null.
        /// </summary>
        private static void PopulateV2GatewayCloudConnection(GatewayCloudConnection v1GatewayConnection, FullConfig v2Config)
        {
            v2Config.GatewayCloudConnection ??= new();
            v2Config.GatewayCloudConnection.Id = v1GatewayConnection?.Id;
            v2Config.GatewayCloudConnection.Name = v1GatewayConnection?.Name;
            v2Config.GatewayCloudConnection.ConnectionType = v1GatewayConnection?.ConnectionType ?? 0;
            v2Config.GatewayCloudConnection.AllowMultiple = v1GatewayConnection?.AllowMultiple ?? false;
            v2Config.GatewayCloudConnection.Connected = v1GatewayConnection?.Connected ?? false;
            v2Config.GatewayCloudConnection.Enabled = v1GatewayConnection?.Enabled ?? false;
            v2Config.GatewayCloudConnection.ApiIntegration?.Clear();
            if (v1GatewayConnection?.ApiIntegration != null)
            {
                v2Config.GatewayCloudConnection.ApiIntegration ??= new();
                v2Config.GatewayCloudConnection.ApiIntegration.AddRange(v1GatewayConnection.ApiIntegration);
            }
            v2Config.GatewayCloudConnection.GatewayType = v1GatewayConnection?.GatewayType ?? "";
            v2Config.GatewayCloudConnection.GatewayClouds = v1GatewayConnection?.GatewayClouds ?? new();
            v2Config.GatewayCloudConnection.GatewaySecurity = v1GatewayConnection?.GatewaySecurity ?? new();
        }


        /// <summary>
        /// Synchronises JoinByIdGroups by Id as a set difference. Groups only in V1 are appended
        /// and groups only in V2 are removed. A group present in both keeps its V2 object
        /// unchanged, so edits to an existing V1 group are not copied. A null result from the
        /// reader returns early and leaves V2 as it is.
        /// </summary>
        private void ConvertV1JoinByIdGroups(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            if (v1Config != null && v1Config.Any())
            {
                List<GraphGroupViewModel> allJoinByIdGroups = GetFromConfigV1_joinByIdCalendarGroups(v1Config);
                if (allJoinByIdGroups == null)
                {
                    return;
                }

                // Both id sequences are lazy LINQ queries, evaluated when RemoveAll and AddRange
                // call Contains, against the list as it stands at that moment. Example: V1 ids {a,
                // b} and V2 ids {b, c} give added {a} and removed {c}; after removal and append,
                // V2 holds b then a.
                IEnumerable<string> addedIds = allJoinByIdGroups.Select(x => x.Id).Except(configV2.JoinById.JoinByIdGroups.Select(x => x.Id));
                IEnumerable<string> removedIds = configV2.JoinById.JoinByIdGroups.Select(x => x.Id).Except(allJoinByIdGroups.Select(x => x.Id));

                configV2.JoinById.JoinByIdGroups.RemoveAll(x => removedIds.Contains(x.Id));
                configV2.JoinById.JoinByIdGroups.AddRange(allJoinByIdGroups.Where(x => addedIds.Contains(x.Id)));
            }
        }

        /// <summary>
        /// Copies one V1 video system and its matched room onto a given V2 object field by field,
        /// so a V2 instance found by UniqueId keeps its identity. The room may be null;
        /// room-derived fields then become null or empty.
        /// </summary>
        private void PopulateV2VideoSystem(VideoSystemViewModel v1VideoSystem, RoomsViewModel? room, VideoSystemVM v2VideoSystem)
        {
            v2VideoSystem.UniqueId = v1VideoSystem.UniqueId;
            v2VideoSystem.TMSId = v1VideoSystem.TMSId;
            v2VideoSystem.Username = v1VideoSystem.Username;
            v2VideoSystem.Password = v1VideoSystem.Password;
            v2VideoSystem.IPAddress = v1VideoSystem.IPAddress;
            v2VideoSystem.Enabled = v1VideoSystem.Enabled;
            v2VideoSystem.Type = v1VideoSystem.Type;
            v2VideoSystem.EndpointType = v1VideoSystem.EndpointType;
            v2VideoSystem.Protocol = v1VideoSystem.Protocol;
            v2VideoSystem.SoftwareVersion = v1VideoSystem.SoftwareVersion;
            v2VideoSystem.SerialNumber = v1VideoSystem.SerialNumber;
            v2VideoSystem.DialOption = v1VideoSystem.DialOption;

            //Fresh mapping
            v2VideoSystem.ConnectivityType = VideoSystemConnectivityMapper.FromConfiguration(v1VideoSystem);
            v2VideoSystem.URI = v1VideoSystem.URI;
            v2VideoSystem.RoomID = v1VideoSystem.RoomID;
            v2VideoSystem.Connected = v1VideoSystem.Connected;
            v2VideoSystem.PreferredDialOutLocation = v1VideoSystem.PreferredDialOutLocation;
            v2VideoSystem.DhcpTracking = v1VideoSystem.DhcpTracking;
            v2VideoSystem.PeopleCountTracking = v1VideoSystem.PeopleCountTracking;
            v2VideoSystem.PreferSpark = v1VideoSystem.PreferSpark;
            v2VideoSystem.WebexDeviceId = v1VideoSystem.WebexDeviceId;
            v2VideoSystem.WebexDeviceName = v1VideoSystem.WebexDeviceName;
            v2VideoSystem.WebexWorkspaceId = v1VideoSystem.WebexWorkspaceId;
            v2VideoSystem.WebexPersonId = v1VideoSystem.WebexPersonId;
            v2VideoSystem.VideoSystemStatus = v1VideoSystem.VideoSystemStatus;
            v2VideoSystem.VideoSystemStatusDescription = v1VideoSystem.VideoSystemStatusDescription;
            v2VideoSystem.TemplateId = v1VideoSystem.TemplateId;
            v2VideoSystem.CertificateId = v1VideoSystem.CertificateId;
            v2VideoSystem.MacroMeetingsAPIPassword = v1VideoSystem.MacroMeetingsAPIPassword;
            // Capability values are copied onto the V2 object's own Capability. When V1 has none,
            // the V2 values stay as they were.
            if (v1VideoSystem.Capability != null)
            {
                v2VideoSystem.Capability.PeopleCount = v1VideoSystem.Capability.PeopleCount;
                v2VideoSystem.Capability.DHCP = v1VideoSystem.Capability.DHCP;
            }
            // The warning and alias lists are created if missing and then refilled from V1.
            v2VideoSystem.ConfigurationWarnings ??= new();
            v2VideoSystem.ConfigurationWarnings.ClearAndAddRange(v1VideoSystem.ConfigurationWarnings);
            v2VideoSystem.Aliases ??= new();
            v2VideoSystem.Aliases.ClearAndAddRange(v1VideoSystem.Aliases);
            // Unknown entries are dropped from the connectivity preferences: a V1 list holding
            // Unknown and one real type keeps only the real type.
            v2VideoSystem.ConnectivityPreferences.ClearAndAddRange(v1VideoSystem.ConnectivityPreferences.Where(x => x != ConnectivityType.Unknown));
            // Macro and Poly settings are only written when V1 has them; otherwise the existing V2
            // values are kept.
            if (v1VideoSystem.VideosystemMacros != null)
            {
                v2VideoSystem.VideosystemMacros ??= new();
                v2VideoSystem.VideosystemMacros.InRoomBooking = v1VideoSystem.VideosystemMacros.InRoomBooking;
                v2VideoSystem.VideosystemMacros.AutoDial = v1VideoSystem.VideosystemMacros.AutoDial;
                v2VideoSystem.VideosystemMacros.ConnectControl = v1VideoSystem.VideosystemMacros.ConnectControl;
                v2VideoSystem.VideosystemMacros.JoinById = v1VideoSystem.VideosystemMacros.JoinById;
                v2VideoSystem.VideosystemMacros.SipB2BUserAgent = v1VideoSystem.VideosystemMacros.SipB2BUserAgent;
                v2VideoSystem.VideosystemMacros.DualScreens = v1VideoSystem.VideosystemMacros.DualScreens;
                v2VideoSystem.VideosystemMacros.ConnectDualScreenFeature = v1VideoSystem.VideosystemMacros.ConnectDualScreenFeature;
                v2VideoSystem.VideosystemMacros.ConnectAlwaysDualScreenFeature = v1VideoSystem.VideosystemMacros.ConnectAlwaysDualScreenFeature;
                v2VideoSystem.VideosystemMacros.GoMacro = v1VideoSystem.VideosystemMacros.GoMacro;
                v2VideoSystem.VideosystemMacros.JoinByIdPwdTeams = v1VideoSystem.VideosystemMacros.JoinByIdPwdTeams;
                v2VideoSystem.VideosystemMacros.JoinByIdPwdGoogle = v1VideoSystem.VideosystemMacros.JoinByIdPwdGoogle;
                v2VideoSystem.VideosystemMacros.JoinByIdPwdZoom = v1VideoSystem.VideosystemMacros.JoinByIdPwdZoom;
            }
            if (v1VideoSystem.PolyOptions != null)
            {
                v2VideoSystem.PolyOptions ??= new();
                v2VideoSystem.PolyOptions.HasTouchPanel = v1VideoSystem.PolyOptions.HasTouchPanel;
                v2VideoSystem.PolyOptions.UseSSH = v1VideoSystem.PolyOptions.UseSSH;
            }

            // VmrPoolId becomes an empty string rather than null when there is no room, while
            // address and name become null.
            v2VideoSystem.RoomAddress = room?.Address;
            v2VideoSystem.RoomName = room?.Name;
            v2VideoSystem.VmrPoolId = room?.VmrPoolId ?? string.Empty;
            // Example: room LobbyBypass true with V1 LobbyEnabled false gives true; no room and V1
            // LobbyEnabled false gives false.
            v2VideoSystem.LobbyEnabled = room?.LobbyBypass == true || v1VideoSystem.LobbyEnabled; //Trust if it is true. If unknown, trust the VideoSystem versus room
        }

        /// <summary>
        /// Merges video systems by UniqueId. If V1 has no list or an empty one, V2 is left
        /// untouched, so V2 systems are only removed while V1 still lists at least one system.
        /// Otherwise, V2 systems absent from V1 are removed first. Then each V1 system updates its
        /// V2 counterpart or is appended as new.
        /// </summary>
        private void ConvertV1RoomsAndVideoSystems(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            if (v1Config != null && v1Config.Any())
            {
                List<VideoSystemViewModel> allVideoSystemsFromV1 = GetFromConfigV1_videoSystems(v1Config);
                if (allVideoSystemsFromV1 != null && allVideoSystemsFromV1.Any())
                {
                    // Rooms are read once and matched per system by comparing the system's RoomID
                    // with each room's UniqueId.
                    List <RoomsViewModel> rooms = GetConfigV1OfType<List<RoomsViewModel>>(v1Config, ConfigIds.Rooms) ?? new List<RoomsViewModel>();

                    //Start with removing deleted Video Systems
                    IEnumerable<string> removedIds = configV2.VideoSystems.Select(x => x.UniqueId).Except(allVideoSystemsFromV1.Select(x => x.UniqueId));
                    configV2.VideoSystems.RemoveAll(x => removedIds.Contains(x.UniqueId));

                    //Then update added / updated
                    foreach (VideoSystemViewModel videoSystem in allVideoSystemsFromV1.Where(x => !removedIds.Contains(x.UniqueId)))
                    {
                        RoomsViewModel? room = rooms != null ? rooms.FirstOrDefault(x => x.UniqueId == videoSystem.RoomID) : null;
                        // A RoomID that matches no room is logged and cleared on the V1 object
                        // before copying, so the V2 system gets a null RoomID rather than a
                        // reference to a missing room. An empty RoomID counts as no room and logs
                        // nothing.
                        if (room == null && !string.IsNullOrEmpty(videoSystem.RoomID))
                        {
                            log.JalviviaWarning("Invalid config in database; Video system with UniqueId '{VideoSystemId}' had RoomID '{VideoSystemRoomID}' but no room had this as its UniqueId. Clearing the RoomID.", new object[] { videoSystem.UniqueId, videoSystem.RoomID });
                            videoSystem.RoomID = null;
                        }
                        VideoSystemVM? videoSystemV2 = configV2.VideoSystems.FirstOrDefault(x => x.UniqueId == videoSystem.UniqueId);
                        if (videoSystemV2 != null)
                        {
                            //Update from V1 to V2
                            PopulateV2VideoSystem(videoSystem, room, videoSystemV2);
                        }
                        else
                        {
                            VideoSystemVM newVideoSystemVM = new VideoSystemVM();
                            PopulateV2VideoSystem(videoSystem, room, newVideoSystemVM);
                            //Add new
                            configV2.VideoSystems.Add(newVideoSystemVM);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the One-Button-To-Push settings in place, leaving the CalendarConnectionId set
        /// earlier by ParseApiIntegrations. Missing buffer rows become 0 minutes, a missing enable
        /// flag becomes false, and a missing password becomes null.
        /// </summary>
        private void ConvertV1EwsEmulator(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            configV2.OneButtonToPushConfig.StartBufferMinutes = GetFromConfigV1_Value<int>(v1Config, ConfigIds.CLIENTINTEGRATION_START_BUFFER_TIME);
            configV2.OneButtonToPushConfig.EndBufferMinutes = GetFromConfigV1_Value<int>(v1Config, ConfigIds.CLIENTINTEGRATION_END_BUFFER_TIME);
            configV2.OneButtonToPushConfig.EWSEmulatorEnabled = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.EMULATION_ENABLED);
            configV2.OneButtonToPushConfig.HPPolyConnectorPassword = GetFromConfigV1_Value<string>(v1Config, ConfigIds.EMULATION_POLY_PASSWORD);
        }

        /// <summary>
        /// Updates the existing TeamsCertificateConfig. The certificate and password strings become
        /// null when their rows are missing, while AutoGenerateCertificates defaults to true.
        /// </summary>
        private void ConvertV1TeamsCertificateConfig(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            configV2.TeamsCertificateConfig.RootCertificatePfxBase64 = GetFromConfigV1_Value<string>(v1Config, ConfigIds.ROOT_CERTIFICATE_PFX_B64);
            configV2.TeamsCertificateConfig.RootCertificatePassword = GetFromConfigV1_Value<string>(v1Config, ConfigIds.ROOT_CERTIFICATE_PASSWORD);
            configV2.TeamsCertificateConfig.AutoGenerateCertificates = GetFromConfigV1_Value<bool?>(v1Config, ConfigIds.AUTO_GENERATE_CERTIFICATES) ?? true;
        }

        /// <summary>
        /// Reads the certificate row through the HasValue-only reader, then normalizes the result
        /// so V2 never holds null here.
        /// </summary>
        private void ConvertV1CertificateConfig(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            configV2.CertificateConfig = NormalizeCertificateConfig(GetConfigV1OfType<NginxCertificateViewModel>(v1Config, ConfigIds.NginxCertificate));
        }

        /// <summary>
        /// Returns a non-null certificate whose PEM certificate, private key and pass phrase are
        /// never null; a null input yields a new object with all three set to empty.
        /// </summary>
        private static NginxCertificateViewModel NormalizeCertificateConfig(NginxCertificateViewModel? certificate)
        {
            certificate ??= new NginxCertificateViewModel();
            certificate.pemCertificate ??= string.Empty;
            certificate.pemPrivateKey ??= string.Empty;
            certificate.passPhrase ??= string.Empty;
            return certificate;
        }

        /// <summary>
        /// Creates NetworkProxy if needed and overwrites every member on each refresh. Strings
        /// default to empty and flags to false. ServerPort stays a string, as stored in V1.
        /// </summary>
        private void ConvertV1NetworkProxy(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig configV2)
        {
            configV2.NetworkProxy ??= new();
            configV2.NetworkProxy.ServerAddress = GetFromConfigV1_Value<string>(v1Config, ConfigIds.NetworkProxyServerAddress) ?? string.Empty;
            configV2.NetworkProxy.ServerPort = GetFromConfigV1_Value<string>(v1Config, ConfigIds.NetworkProxyServerPort) ?? string.Empty;
            configV2.NetworkProxy.ServerUsername = GetFromConfigV1_Value<string>(v1Config, ConfigIds.NetworkProxyServerUsername) ?? string.Empty;
            configV2.NetworkProxy.ServerPassword = GetFromConfigV1_Value<string>(v1Config, ConfigIds.NetworkProxyServerPassword) ?? string.Empty;
            configV2.NetworkProxy.UseForOnPremDevices = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.NetworkProxyUseForDevices);
            configV2.NetworkProxy.UseForCalendarApi = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.NetworkProxyUseForCalendarApi);
            configV2.NetworkProxy.UseForMcu = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.NetworkProxyUsedForMCU);
            configV2.NetworkProxy.UseForLicenseAndUpgrades = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.NetworkProxyTransDynInUse);
            configV2.NetworkProxy.UseForWebexApi = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.NetworkProxyWebexInUse);
            configV2.NetworkProxy.UseForConnectApi = GetFromConfigV1_Value<bool>(v1Config, ConfigIds.NetworkProxyConnectApiInUse);
        }

        /// <summary>
        /// Reads one V1 row by id and deserializes its JSON as T. Returns default(T) when the row
        /// is missing or the chosen text is null or empty, so callers read as bool?, int? or string
        /// and use ?? to supply their own fallback. Deserialization errors are not caught here,
        /// unlike in GetConfigV1OfType.
        /// </summary>
        public T? GetFromConfigV1_Value<T>(List<Config.Library.Models.DatabaseModels.Config> v1Config, ConfigIds configId)
        {
            Config.Library.Models.DatabaseModels.Config config = v1Config.FirstOrDefault(x => x.ConfigId == (int)configId);
            if (config != null)
            {
                // Value is used when HasValue is set, otherwise DefaultValue; for example, a row
                // with HasValue false and DefaultValue 30 yields 30 when read as int?.
                string json = config.HasValue ? config.Value : config.DefaultValue;
                if (!string.IsNullOrEmpty(json))
                {
                    return JsonConvert.DeserializeObject<T>(json);
                }
            }
            return default;
        }

        /// <summary>
        /// Returns the calendar connections (the three Graph kinds, Google and EWS) from the shared
        /// Connections row, skipping null entries. Null means the config list or the connection
        /// list is empty or unset, and ConvertV1CalendarConnections treats that as nothing to
        /// merge.
        /// </summary>
        public List<CalendarConnectionTypeViewModel>? GetFromConfigV1_graphCalendarConnections(List<Config.Library.Models.DatabaseModels.Config> v1Config)
        {
            if (v1Config == null || !v1Config.Any())
            {
                return null;
            }

            List<CalendarConnectionTypeViewModel>? listOfV1ConnectionsOfType = GetConfigV1OfType<List<CalendarConnectionTypeViewModel>>(v1Config, ConfigIds.Connections);
            if (listOfV1ConnectionsOfType == null || listOfV1ConnectionsOfType.Count <= 0)
            {
                return null; // Not set yet
            }

            return listOfV1ConnectionsOfType.Where(c => c != null && (c.ConnectionType == ConnectionType.GRAPH || c.ConnectionType == ConnectionType.GraphGlobal || c.ConnectionType == ConnectionType.GraphChina || c.ConnectionType == ConnectionType.GOOGLE_CALENDAR || c.ConnectionType == ConnectionType.EWS)).ToList();
        }

        /// <summary>
        /// Returns every connection listing GATEWAY_CLOUD_MANAGEMENT, whatever its kind;
        /// ConvertV1WebexConnection narrows the result to WEBEX afterwards.
        /// </summary>
        public List<WebexManifestConnection>? GetFromConfigV1_webexManifestConnection(List<Config.Library.Models.DatabaseModels.Config> v1Config)
        {
            if (v1Config == null || !v1Config.Any())
            {
                return null;
            }

            List<WebexManifestConnection>? listOfV1ConnectionsOfType = GetConfigV1OfType<List<WebexManifestConnection>>(v1Config, ConfigIds.Connections);
            if (listOfV1ConnectionsOfType == null || listOfV1ConnectionsOfType.Count <= 0)
            {
                return null; // Not set yet
            }

            return listOfV1ConnectionsOfType.Where(c => c != null && c.ApiIntegration.Contains(APIIntegration.GATEWAY_CLOUD_MANAGEMENT)).ToList();
        }

        /// <summary>
        /// Keeps only connections that are both of kind GATEWAY_CLOUD and list SCC_MANAGEMENT.
        /// </summary>
        public List<GatewayCloudConnection>? GetFromConfigV1_gatewayCloudConnection(List<Config.Library.Models.DatabaseModels.Config> v1Config)
        {
            if (v1Config == null || !v1Config.Any())
            {
                return null;
            }

            List<GatewayCloudConnection>? listOfV1ConnectionsOfType = GetConfigV1OfType<List<GatewayCloudConnection>>(v1Config, ConfigIds.Connections);
            if (listOfV1ConnectionsOfType == null || listOfV1ConnectionsOfType.Count <= 0)
            {
                return null; // Not set yet
            }

            return listOfV1ConnectionsOfType.Where(c => c != null && c.ConnectionType == ConnectionType.GATEWAY_CLOUD && c.ApiIntegration.Contains(APIIntegration.SCC_MANAGEMENT)).ToList();
        }

        /// <summary>
        /// Returns null when the config list is empty, or when the VideoSystems row is absent,
        /// unset or unreadable; ConvertV1RoomsAndVideoSystems then leaves V2 untouched.
        /// </summary>
        public List<VideoSystemViewModel>? GetFromConfigV1_videoSystems(List<Config.Library.Models.DatabaseModels.Config> v1Config)
        {
            if (v1Config == null || !v1Config.Any())
            {
                return null;
            }

            return GetConfigV1OfType<List<VideoSystemViewModel>>(v1Config, ConfigIds.VideoSystems);
        }

        /// <summary>
        /// Reads the Rooms row with the same null rules as the other public readers.
        /// </summary>
        public List<RoomsViewModel>? GetFromConfigV1_Rooms(List<Config.Library.Models.DatabaseModels.Config> v1Config)
        {
            if (v1Config == null || !v1Config.Any())
            {
                return null; // Not set yet
            }

            return GetConfigV1OfType<List<RoomsViewModel>>(v1Config, ConfigIds.Rooms);
        }

        /// <summary>
        /// A null result makes ConvertV1JoinByIdGroups keep the V2 groups as they are.
        /// </summary>
        public List<GraphGroupViewModel>? GetFromConfigV1_joinByIdCalendarGroups(List<Config.Library.Models.DatabaseModels.Config> v1Config)
        {
            if (v1Config == null || !v1Config.Any())
            {
                return null; // Not set yet
            }

            return GetConfigV1OfType<List<GraphGroupViewModel>>(v1Config, ConfigIds.JoinByIdCalendarGroups);
        }


        /// <summary>
        /// Strict reader for structured rows. Only a row with HasValue set counts, so DefaultValue
        /// is never used, and a whitespace-only value counts as unset. If several rows share the
        /// id, the first with HasValue wins. On a parse failure, the raw JSON is attached to the
        /// exception under JSON_STRING and the error is logged with the config id name. The method
        /// then returns default(T), so the caller applies its own fallback and the refresh
        /// continues.
        /// </summary>
        private T? GetConfigV1OfType<T>(List<Config.Library.Models.DatabaseModels.Config> v1Config, ConfigIds configType)
        {
            if (v1Config != null && v1Config.Any())
            {
                var v1Prop = v1Config.Where(c => c.HasValue && c.ConfigId == (int)configType).FirstOrDefault();
                if (v1Prop != null)
                {
                    if (!string.IsNullOrWhiteSpace(v1Prop?.Value))
                    {
                        var v1String = v1Prop.Value;
                        try
                        {
                            T converted = JsonConvert.DeserializeObject<T>(v1String);
                            return converted;
                        }
                        catch (Exception ex)
                        {
                            ex.AddData_withUniqueKey("JSON_STRING", v1String);
                            log.LogError(ex, "Conversion of config-v1-json-string of type '{TypeOfConfig}' failed with '{ErrorMessage}'.", configType.ToString(), ex.Message);
                            //continue
                        }
                    }
                }
            }
            return default;
        }
    }
}
