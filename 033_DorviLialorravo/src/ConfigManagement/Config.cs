/*
 * Builds the service's runtime settings from a stored configuration set. The constructor loads the
 * decrypted bootstrap, reads a configuration set directly and hands it to ConfigSetToConfig, which
 * can also be called later with a newer set. That method first reads advanced key/value overrides
 * into private fields. It then picks enabled connections (MCU, Webex variants, Teams kiosk) from
 * the connections JSON and builds the hosting, Pexip, Teams, mailbox-polling, proxy and endpoint
 * settings from them. Endpoints are joined to their video rooms and then adjusted for STIG mode,
 * and ToString renders a readable summary with secrets replaced by asterisks.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.Helpers;
using DorviLia.lorravo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CallingConfig = DorviLia.Appliance.Core.Library.Config.ConfigIds;
using HeartBeatDataCache = DorviLia.Appliance.Core.Library.HeartBeatDataCache;

namespace DorviLia.lorravo.ConfigManagement
{
    /// <summary>
    /// Holds the settings as public properties that ConfigSetToConfig fills from a configuration
    /// set. A failure partway through is logged rather than thrown, so properties that would have
    /// been assigned after the failing step keep their earlier values.
    /// </summary>
    public class Config : IConfig<Config>
    {
        /// <summary>
        /// Receives the configuration set id on each ConfigSetToConfig call, before anything else
        /// is parsed.
        /// </summary>
        private readonly HeartBeatDataCache _heartBeatDataCache;
        /// <summary>
        /// Queried once per endpoint pass to decide whether DHCP tracking may be copied onto
        /// endpoints.
        /// </summary>
        private readonly IStigHelper _stigHelper;
        /// <summary>
        /// Janitor interval taken from the advanced settings. It keeps its previous value when the
        /// setting is absent or empty, and a non-numeric value resets it to 0 because TryParse
        /// writes 0 on failure.
        /// </summary>
        public int JanitorIntervalOverride = 0;
        #region graph settings

        private readonly Microsoft.Extensions.Logging.ILogger<Config> _logger;
        /// <summary>
        /// Fixed Graph change-notification subscription values, copied into
        /// TeamsConfig.GraphSubscriptionConfig and echoed by ToString; 1440 minutes is one day.
        /// </summary>
        private readonly string _graph_changetype = "updated";
        private readonly string _graph_resource = "/communications/callRecords";
        private readonly int _graph_subscriptionexpirationminutes = 1440;
        private readonly string _graph_clientstate = "SecretClientState";

        #endregion graph settings

        /// <summary>
        /// Raw-data retention; 10080 minutes is seven days. Only a parseable advanced setting
        /// replaces it, and the replaced value carries into later calls because nothing resets it.
        /// </summary>
        private int _rawdata_keepinminutes = 10080;

        /// <summary>
        /// Turned off only by the runDBCleaning advanced setting equal to "0"; no later call turns
        /// it back on.
        /// </summary>
        private bool _rawdata_rundbcleaning = true;
        /// <summary>
        /// Turned off only when disableDeleteRawData is "1"; like the flag above, it is never set
        /// back to true here.
        /// </summary>
        private bool _rawdata_deletewhencleaning = true;

        /// <summary>
        /// Settings are read during construction, so a new instance already reflects the stored
        /// configuration.
        /// </summary>
        public Config(HeartBeatDataCache heartBeatDataCache, IStigHelper stigHelper, Microsoft.Extensions.Logging.ILogger<Config> logger, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            _heartBeatDataCache = heartBeatDataCache;
            // Bootstrap is set before the ConfigReader is created, because the reader is built
            // from it.
            Bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;

            _stigHelper = stigHelper;
            _logger = logger;
            var configReader = new ConfigReader(Bootstrap, loggerFactory.CreateLogger<ConfigReader>());
            ChangedConfigurationSet configurationSet = configReader.GetConfigDirect();
            // _stigHelper and _logger are assigned above this call because ConfigSetToConfig and
            // PopulateAndEditEndpointsData use both.
            ConfigSetToConfig(configurationSet);
        }
        /// <summary>
        /// Takes the first setting with the given id and reads its Value as JSON, so a stored true
        /// becomes the bool true. A missing setting or a null Value returns defaultValue, while a
        /// Value that is not a JSON boolean makes the deserializer throw.
        /// </summary>
        internal bool GetBooleanConfig(ChangedConfigurationSet configurationSet, DorviLia.Appliance.Core.Library.Config.ConfigIds configId, bool defaultValue)
        {
            var config = configurationSet.ConfigurationSettings.FirstOrDefault(s => s.ConfigId == (int)configId);
            if (config != null && config.Value != null)
                return Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(config.Value);
            return defaultValue;
        }

        /// <summary>
        /// Same lookup as GetBooleanConfig, but the Value is read as a JSON string, so the stored
        /// value is expected to be quoted JSON text; a missing setting or null Value gives
        /// defaultValue.
        /// </summary>
        internal string GetStringConfig(ChangedConfigurationSet configurationSet, DorviLia.Appliance.Core.Library.Config.ConfigIds configId, string defaultValue)
        {
            var config = configurationSet.ConfigurationSettings.FirstOrDefault(s => s.ConfigId == (int)configId);
            if (config != null && config.Value != null)
                return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(config.Value);
            return defaultValue;
        }
        /// <summary>
        /// Applies a configuration set in a fixed order. Advanced overrides come first, because the
        /// raw-data fields they set are copied into Hosting later. Then come connections, service
        /// configs, receivers, proxy, endpoints with room data, unbooking settings and proxy flags.
        /// Any exception stops the remaining steps and is only logged.
        /// </summary>
        public void ConfigSetToConfig(ChangedConfigurationSet configurationSet)
        {
            try
            {
                // Recorded first, so the version is updated even when a later step fails.
                _heartBeatDataCache.ConfigVersion = configurationSet.ConfigurationSetId;
                // Set before the advanced override below, so each call starts from slot 2 unless
                // that setting replaces it.
                CiscoHttpFeedbackSlot = 2;
                // Per-vendor forwarded-notification flags default to false. The Webex flag can be
                // replaced by the advanced key below, and any true flag enables mailbox polling.
                var useForwardedMeetingNotificationsWebex = GetBooleanConfig(configurationSet, DorviLia.Appliance.Core.Library.Config.ConfigIds.ForwardedMeetingNotificationsWebex, defaultValue: false);
                var useForwardedMeetingNotificationsTeams = GetBooleanConfig(configurationSet, DorviLia.Appliance.Core.Library.Config.ConfigIds.ForwardedMeetingNotificationsTeams, defaultValue: false);
                var useForwardedMeetingNotificationsZoom = GetBooleanConfig(configurationSet, DorviLia.Appliance.Core.Library.Config.ConfigIds.ForwardedMeetingNotificationsZoom, defaultValue: false);

                // Advanced entries are matched by Id lowercased and trimmed, and where an Id
                // repeats, the first entry wins because each lookup uses Any followed by First.
                // When the list is null, every override is skipped and the fields keep their
                // values.
                var advancedconfigs = configurationSet.GetAllAdvancedconfigvalues();
                if (advancedconfigs != null)
                {

                    // Used when generating Cisco VideoSystem Diagnostics expression
                    if (advancedconfigs.Any(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.LorraVo.TurnOffEndpointsDiagnosticsExpression))
                        TurnOffEndpointsDiagnosticsExpression = advancedconfigs.First(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.LorraVo.TurnOffEndpointsDiagnosticsExpression).isName_trueYes;

                    if (advancedconfigs.Any(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.keepRawDataMinutes))
                    {
                        var keepRawData = advancedconfigs.First(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.keepRawDataMinutes).Name.Trim();

                        // For example a value of " 4320 " is trimmed to "4320" and sets retention
                        // to 4320 minutes, while "abc" fails TryParse and leaves the previous
                        // value.
                        if (int.TryParse(keepRawData, out int keepRawDataMinutes))
                            _rawdata_keepinminutes = keepRawDataMinutes;
                    }

                    // Only the exact text "0" after trimming disables cleaning; any other value
                    // leaves the field as it is.
                    if (advancedconfigs.Any(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.runDBCleaning))
                        if (advancedconfigs.First(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.runDBCleaning).Name.Trim() == "0")
                            _rawdata_rundbcleaning = false;

                    // Only "1" after trimming disables deletion of raw data during cleaning.
                    if (advancedconfigs.Any(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.disableDeleteRawData))
                        if (advancedconfigs.First(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.disableDeleteRawData).Name.Trim() == "1")
                            _rawdata_deletewhencleaning = false;

                    if (advancedconfigs.Any(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.CiscoHttpFeedbackSlot))
                    {
                        // int.Parse has no fallback here. A value such as "3" sets slot 3, while a
                        // non-numeric value throws, jumps to the catch and skips every later step
                        // of this method.
                        CiscoHttpFeedbackSlot = int.Parse(advancedconfigs.First(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.CiscoHttpFeedbackSlot).Name);
                    }

                    //Forwarded Meeting Notifications support
                    string forwardedMeetingNotificationsKey = "join.forwardedmeetingnotifications";

                    // A key written inline rather than taken from AdvancedConfigNameHelper. When
                    // present, it replaces only the Webex forwarded-notification flag read above.
                    if (advancedconfigs.Any(k => k.Id.ToLower().Trim() == forwardedMeetingNotificationsKey))
                    {
                        useForwardedMeetingNotificationsWebex = advancedconfigs.First(k => k.Id.ToLower().Trim() == forwardedMeetingNotificationsKey).isName_trueYes;
                    }

                    if (advancedconfigs.Any(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.JanitorInterval))
                    {
                        var advancedconfigvalue = advancedconfigs.First(k => k.Id.ToLower().Trim() == AdvancedConfigNameHelper.EventCollector.JanitorInterval).Name;

                        // An empty or null value is skipped and leaves JanitorIntervalOverride
                        // unchanged.
                        if (!String.IsNullOrEmpty(advancedconfigvalue))
                        {
                            int.TryParse(advancedconfigvalue, out JanitorIntervalOverride);
                        }
                    }

                }

                // prep pexip config variables 
                var connectionsJson = configurationSet.ConfigurationSettings.First(c => c.ConfigId == (int)CallingConfig.AppliancesConnections).Value;
                // The First above throws when the set has no AppliancesConnections setting, which
                // ends this method at the catch. An empty or null JSON leaves this list empty, so
                // every connection lookup below falls back to a new default object.
                var connections = new List<DorviLia.Appliance.Core.Library.Config.Models.Connection>();
                if (!String.IsNullOrEmpty(connectionsJson))
                {
                    connections = DorviLia.Config.Library.Utils.ConnectionsHelper.GetConnections(connectionsJson);
                    // Disabled connections are dropped here, so none of the selections below can
                    // pick one.
                    connections = connections.Where(c => c.Enabled).ToList();
                }

                // The first enabled MCU with CDR integration becomes the Pexip source. Without
                // one, a new MCU with its default field values feeds PexipConfig and the Pexip
                // receiver flag.
                MCU pexipConfig = new MCU();
                if (connections.Any(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.MCU && c.ApiIntegration.Contains(APIIntegration.CDR)))
                    pexipConfig = connections.First(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.MCU && c.ApiIntegration.Contains(APIIntegration.CDR)) as MCU;

                // Webex connection types are tried in a fixed order, and the first type that has
                // an enabled connection with OPERATOR integration wins. The two AdminOnly types
                // set UseFedRampWebex to true and the others set it to false. When none matches,
                // WebexConnection stays a new instance and UseFedRampWebex keeps its earlier
                // value. The as cast gives null if the matched connection is not a
                // WebexConnection.
                WebexConnection = new WebexConnection();
                if (connections.Any(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.Webex && c.ApiIntegration.Contains(APIIntegration.OPERATOR)))
                {
                    WebexConnection = connections.First(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.Webex && c.ApiIntegration.Contains(APIIntegration.OPERATOR)) as WebexConnection;
                    UseFedRampWebex = false;
                }
                else if (connections.Any(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHub && c.ApiIntegration.Contains(APIIntegration.OPERATOR)))
                {
                    WebexConnection = connections.First(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHub && c.ApiIntegration.Contains(APIIntegration.OPERATOR)) as WebexConnection;
                    UseFedRampWebex = false;
                }
                else if (connections.Any(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHubClassic && c.ApiIntegration.Contains(APIIntegration.OPERATOR)))
                {
                    WebexConnection = connections.First(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHubClassic && c.ApiIntegration.Contains(APIIntegration.OPERATOR)) as WebexConnection;
                    UseFedRampWebex = false;
                }
                else if (connections.Any(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHubAdminOnly && c.ApiIntegration.Contains(APIIntegration.OPERATOR)))
                {
                    WebexConnection = connections.First(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHubAdminOnly && c.ApiIntegration.Contains(APIIntegration.OPERATOR)) as WebexConnection;
                    UseFedRampWebex = true;
                }
                else if (connections.Any(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHubClassicAdminOnly && c.ApiIntegration.Contains(APIIntegration.OPERATOR)))
                {
                    WebexConnection = connections.First(c => c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.WebexControlHubClassicAdminOnly && c.ApiIntegration.Contains(APIIntegration.OPERATOR)) as WebexConnection;
                    UseFedRampWebex = true;
                }

                // Create CalendarConnectionTypes for use in configurations
                CalendarConnectionTypeViewModel teamsKioskConfig = new CalendarConnectionTypeViewModel();
                // The three Teams kiosk types are treated alike here. The first one with CDR
                // integration feeds TeamsConfig and the Teams receiver.
                if (connections.Any(c => (c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKiosk || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCH || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCHHigh) && c.ApiIntegration.Contains(APIIntegration.CDR)))
                    teamsKioskConfig = connections.First(c => (c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKiosk || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCH || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCHHigh) && c.ApiIntegration.Contains(APIIntegration.CDR)) as CalendarConnectionTypeViewModel;

                // A separate lookup for a kiosk connection with Graph integration feeds mailbox
                // polling; it may be the same connection as the CDR one.
                CalendarConnectionTypeViewModel pollingMailboxConfig = new CalendarConnectionTypeViewModel();
                if (connections.Any(c => (c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKiosk || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCH || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCHHigh) && c.ApiIntegration.Contains(APIIntegration.Graph)))
                {
                    pollingMailboxConfig = connections.First(c => (c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKiosk || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCH || c.ConnectionType == DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCHHigh) && c.ApiIntegration.Contains(APIIntegration.Graph)) as CalendarConnectionTypeViewModel;

                    // GraphMailboxConfig is rebuilt only when such a connection exists and at
                    // least one forwarded-notification flag is true. Otherwise it keeps its
                    // earlier value, which is null on the first call.
                    if (useForwardedMeetingNotificationsWebex || useForwardedMeetingNotificationsTeams || useForwardedMeetingNotificationsZoom)
                    {
                        // setup of GraphMailboxConfig to use for pulling and parsing email receivings meeting footers
                        GraphUrlConfig graphEndpointOverrides;

                        // The two government kiosk types use fixed Graph endpoint presets, and any
                        // other type takes its API and auth URLs from the advanced settings.
                        switch (pollingMailboxConfig.ConnectionType)
                        {
                            case DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCH:
                                graphEndpointOverrides = GraphUrlConfigs.US_GOV_L4_GRAPH;
                                break;

                            case DorviLia.Appliance.Core.Library.Config.ConnectionType.TeamsKioskGCCHHigh:
                                graphEndpointOverrides = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH;
                                break;

                            default:
                                // These lookups compare Id exactly, without the lowercasing and
                                // trimming used above. They give null URLs when advancedconfigs is
                                // null or has no matching entry.
                                graphEndpointOverrides = new GraphUrlConfig()
                                {
                                    ApiUrl = advancedconfigs?.FirstOrDefault(x => x.Id == AdvancedConfigNameHelper.Join.GraphApiEndpoint)?.Name,
                                    AuthUrl = advancedconfigs?.FirstOrDefault(x => x.Id == AdvancedConfigNameHelper.Join.GraphAuthEndpoint)?.Name
                                };
                                break;
                        }

                        // Built from the Graph-enabled kiosk connection. Its client secret is
                        // passed through EncryptionHelper.tryDecrypt, and its URLs come from the
                        // switch above.
                        GraphMailboxConfig = new TeamsConfig()
                        {
                            ID = pollingMailboxConfig.Id,
                            Name = pollingMailboxConfig.Name,
                            ClientId = pollingMailboxConfig.GraphClientId,
                            TenantId = pollingMailboxConfig.GraphTenantId,
                            ClientSecret = EncryptionHelper.tryDecrypt(pollingMailboxConfig.GraphClientSecret),
                            ApiUrl = graphEndpointOverrides.ApiUrl,
                            AuthUrl = graphEndpointOverrides.AuthUrl
                        };
                    }
                }

                //HostReceiver settings
                Hosting = new Hosting()
                {
                    ReceiverManagement = new ReceiverManagement()
                    {
                        StartReceiversSequentially = true,
                        ReceiversStartIntervalSeconds = 5,
                        HowLongToKeepReadyDataInMinutes = _rawdata_keepinminutes,
                        DeleteRawDataWhenDBcleaning = _rawdata_deletewhencleaning,
                        RunDBcleaning = _rawdata_rundbcleaning,
                    }
                };

                // Hosting, created just above, is new on each call, so the four receivers added
                // below (priorities 1, 2, 4 and 5) go into a fresh ReceiverManagement. Pexip
                // settings come from the selected MCU, with its password passed through
                // tryDecrypt.
                PexipConfig = new PexipConfig()
                {
                    Url = pexipConfig.address,
                    Username = pexipConfig.username,
                    Password = EncryptionHelper.tryDecrypt(pexipConfig.password)
                };

                // Unlike the mailbox config, TeamsConfig takes its Graph URLs straight from the
                // advanced settings for every kiosk type and carries the fixed subscription values
                // declared at the top of the class. Among the receivers below, Pexip and Teams run
                // only when their connection is enabled and collecting CDRs, Cisco endpoints
                // always run, and the mailbox receiver runs when the polling connection is enabled
                // and any forwarding flag is true.
                TeamsConfig = new TeamsConfig()
                {
                    ID = teamsKioskConfig.Id,
                    Name = teamsKioskConfig.Name,
                    ClientId = teamsKioskConfig.GraphClientId,
                    TenantId = teamsKioskConfig.GraphTenantId,
                    ClientSecret = EncryptionHelper.tryDecrypt(teamsKioskConfig.GraphClientSecret),
                    ListeningAddress = teamsKioskConfig.CdrCollectorListeningAddress,

                    ApiUrl = advancedconfigs?.FirstOrDefault(x => x.Id == AdvancedConfigNameHelper.Join.GraphApiEndpoint)?.Name,
                    AuthUrl = advancedconfigs?.FirstOrDefault(x => x.Id == AdvancedConfigNameHelper.Join.GraphAuthEndpoint)?.Name,
                    GraphSubscriptionConfig = new GraphSubscriptionConfig()
                    {
                        ChangeType = _graph_changetype,
                        Resource = _graph_resource,
                        SubscriptionExpirationMinutes = _graph_subscriptionexpirationminutes,
                        ClientState = _graph_clientstate
                    }
                };

                // Adding a ReceiverConfig - Pexip
                this.Hosting.ReceiverManagement.ReceiversList.Add("PexipReceiver", new ReceiverConfig()
                {
                    Priority = 1,
                    RunReceiver = pexipConfig.Enabled && pexipConfig.cdrEnableCollecting
                });

                // Adding a ReceiverConfig - Teams
                this.Hosting.ReceiverManagement.ReceiversList.Add("TeamsReceiver", new ReceiverConfig()
                {
                    Priority = 2,
                    RunReceiver = teamsKioskConfig.Enabled && teamsKioskConfig.CdrEnableCollecting
                });

                // Adding a ReceiverConfig - CiscoEndpointsReceiver
                this.Hosting.ReceiverManagement.ReceiversList.Add("CiscoEndpointsReceiver", new ReceiverConfig()
                {
                    Priority = 4,
                    RunReceiver = true
                });

                // Adding a ReceiverConfig - GraphMailboxMessageReceiver
                this.Hosting.ReceiverManagement.ReceiversList.Add("GraphMailboxMessageReceiver", new ReceiverConfig()
                {
                    Priority = 5,
                    RunReceiver = pollingMailboxConfig.Enabled && (useForwardedMeetingNotificationsWebex || useForwardedMeetingNotificationsTeams || useForwardedMeetingNotificationsZoom)
                });

                // Proxy values are stored as JSON strings, and each missing one is passed to
                // ProxyConfig as null.
                var ProxyHost = GetStringConfig(configurationSet, CallingConfig.ProxyHost, null);
                var ProxyPort = GetStringConfig(configurationSet, CallingConfig.ProxyPort, null);
                var ProxyUsername = GetStringConfig(configurationSet, CallingConfig.ProxyUsername, null);
                var ProxyPassword = GetStringConfig(configurationSet, CallingConfig.ProxyPassword, null);

                this.ProxyConfig = new ProxyConfig(ProxyHost, ProxyPort, ProxyUsername, ProxyPassword);

                // Endpoints and rooms are rebuilt from scratch on each call, and only enabled
                // entries are kept. A missing setting or null value leaves the list empty.
                Endpoints = new List<CoreEndpointResponse>();
                var endpointSetting = configurationSet.ConfigurationSettings.FirstOrDefault(s => s.ConfigId == (int)CallingConfig.EndpointConfig);
                if (endpointSetting != null && endpointSetting.Value != null)
                {
                    Endpoints.AddRange(JsonConvert.DeserializeObject<List<CoreEndpointResponse>>(endpointSetting.Value).Where(x => x.Enabled));
                }

                VideoRooms = new List<CoreVideRoomResponse>();
                var controlSystemSetting = configurationSet.ConfigurationSettings.FirstOrDefault(s => s.ConfigId == (int)CallingConfig.VideoRoomConfig);
                if (controlSystemSetting != null && controlSystemSetting.Value != null)
                {
                    VideoRooms.AddRange(JsonConvert.DeserializeObject<List<CoreVideRoomResponse>>(controlSystemSetting.Value).Where(x => x.Enabled));
                }

                // Each endpoint gets the address and sensor ids of the room whose UniqueId equals
                // its RoomId. Sensor ids are appended, not replaced, and endpoints with no
                // matching room are left unchanged.
                foreach (var endpoint in Endpoints)
                {
                    var videoRoom = VideoRooms.FirstOrDefault(vr => vr.UniqueId.Equals(endpoint.RoomId));
                    if (videoRoom != null)
                    {
                        endpoint.RoomAddress = videoRoom.Address;
                        endpoint.SensorIds.AddRange(videoRoom.SensorIds);
                    }
                }

                // Then normalizes addresses and tracking flags on those same endpoint objects.
                PopulateAndEditEndpointsData(this, Endpoints);

                // Defaults to an empty string when the setting is absent.
                this.ApplianceIpAddress = GetStringConfig(configurationSet, CallingConfig.ApplianceIpAddress, String.Empty);

                var unbookingSettings = configurationSet.ConfigurationSettings.FirstOrDefault(x => x.ConfigId == (int)CallingConfig.unbookCondition);

                // The unbooking setting is read without a null check, so a set that lacks it ends
                // the method here at the catch, before the three proxy flags below are applied.
                Helpers.Helpers.PopulateUnbookingSettings(this, unbookingSettings.Value, _logger);
                ProxyServerConnectVideoSystems = GetBooleanConfig(configurationSet, CallingConfig.ProxyServerConnectVideoSystems, false);
                ProxyServerConnectWebex = GetBooleanConfig(configurationSet, CallingConfig.ProxyServerConnectWebex, false);
                UseProxyServerCalendars = GetBooleanConfig(configurationSet, CallingConfig.ProxyServerUseCalendars, false);
            }
            catch (Exception ex)
            {
                // Logs the whole exception and returns normally, leaving properties set before the
                // failure in place.
                _logger.JalviviaError($"Could not parse the config {ex}");
            }
        }


        /// <summary>
        /// A method to manipulate data (especially url schemas and tracking options) depending on the stig status. 
        /// These relate to endpoints.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="endpoints"></param>
        private void PopulateAndEditEndpointsData(Config config, List<CoreEndpointResponse> endpoints)
        {
            // Read once for the whole list.
            var stigisOff = !_stigHelper.IsStigModeEnabled();
            foreach (var endpoint in endpoints)
            {
                if (!string.IsNullOrEmpty(endpoint.IpAddress))
                {
                    endpoint.IsHttps = endpoint.IpAddress.StartsWith("https://");
                    endpoint.IpAddress = endpoint.IsHttps ? endpoint.IpAddress.Substring("https://".Length) : endpoint.IpAddress.Substring("http://".Length);
                }

                // Room-series sensing always follows the people-count tracking flag, whatever the
                // STIG mode.
                endpoint.UseRoomSeriesAsSensor = endpoint.PeopleCountTracking;
                // With STIG mode on, TrackIpAddressChanges is not copied from DhcpTracking and
                // keeps the value it was deserialized with.
                if (stigisOff)
                {
                    endpoint.TrackIpAddressChanges = endpoint.DhcpTracking;
                }
            }
        }

        public Hosting Hosting { get; set; }
        public BootstrapPersistentData Bootstrap { get; set; }
        public WebexConnection WebexConnection { get; set; }
        public PexipConfig PexipConfig { get; set; }
        public ZoomConfig ZoomConfig { get; set; }
        public TeamsConfig TeamsConfig { get; set; }
        /// <summary>
        /// Kiosk Graph app settings used for mail polling. Null until a call finds a
        /// Graph-integrated kiosk connection with a forwarding flag on.
        /// </summary>
        public TeamsConfig GraphMailboxConfig { get; set; }
        public ProxyConfig ProxyConfig { get; set; }
        public List<CoreEndpointResponse> Endpoints { get; set; }
        public List<CoreVideRoomResponse> VideoRooms { get; set; }
        /// <summary>
        /// Starts at 2 on each ConfigSetToConfig call unless the advanced setting replaces it.
        /// </summary>
        public int CiscoHttpFeedbackSlot { get; set; }
        public string ApplianceIpAddress { get; set; }
        /// <summary>
        /// In minutes
        /// </summary>
        public int UnbookConditionPeopleCountWindowMinutes { get; set; }
        /// <summary>
        /// 0 - 100 percent
        /// </summary>
        public double UnbookConditionPeopleCountThreshold { get; set; }
        /// <summary>
        /// In minutes
        /// </summary>
        public int UnbookConditionMinimumMeetingDurationMinutes { get; set; }
        /// <summary>
        /// In minutes
        /// </summary>
        public int UnbookConditionWaitForRejectMinutes { get; set; }
        public bool UnbookInactiveRooms { get; set; }
        public bool ProxyServerConnectVideoSystems { get; set; }
        public bool ProxyServerConnectWebex { get; set; }
        public bool UseProxyServerCalendars { get; set; }
        /// <summary>
        /// True when the selected Webex connection is one of the two AdminOnly types.
        /// </summary>
        public bool UseFedRampWebex { get; set; }
        public bool TurnOffEndpointsDiagnosticsExpression { get; set; }

        /// <summary>
        /// Returns a multi-line summary for logging, with each secret shown as one asterisk per
        /// character, so a 12-character secret becomes 12 asterisks. If any part throws, for
        /// example when Hosting or a secret is null, the whole result is an empty string.
        /// </summary>
        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("Hosting - ");
                // These two lines are fixed text matching the values ConfigSetToConfig assigns,
                // not values read back from Hosting.
                sb.AppendLine("- StartReceiversSequentially = true");
                sb.AppendLine("- ReceiversStartIntervalSeconds = 5");
                sb.AppendLine($"- HowLongToKeepReadyDataInMinutes = {this.Hosting.ReceiverManagement.HowLongToKeepReadyDataInMinutes}");
                sb.AppendLine($"- DeleteRawDataWhenDBcleaning = {this.Hosting.ReceiverManagement.DeleteRawDataWhenDBcleaning}");
                sb.AppendLine($"- RunDBcleaning = {this.Hosting.ReceiverManagement.RunDBcleaning}");

                // Prints one block per receiver with its name, priority and run flag.
                foreach (var receiver in this.Hosting.ReceiverManagement.ReceiversList)
                {
                    sb.AppendLine();
                    sb.AppendLine("Reciever - " + receiver.Key);
                    sb.AppendLine($"- Priority = {receiver.Value.Priority}");
                    sb.AppendLine($"- RunReceiver = {receiver.Value.RunReceiver}");
                }

                sb.AppendLine();
                sb.AppendLine("Pexip Config - ");
                sb.AppendLine("- Url = " + this.PexipConfig.Url);
                sb.AppendLine("- Username = " + this.PexipConfig.Username);
                var obfuscatedpassword = "".PadLeft(this.PexipConfig.Password.Length, '*');
                sb.AppendLine("- Password = " + obfuscatedpassword);

                sb.AppendLine();
                sb.AppendLine("Teams Config - ");
                sb.AppendLine("- ClientId = " + this.TeamsConfig.ClientId);
                sb.AppendLine("- TenantId = " + this.TeamsConfig.TenantId);
                var obfuscatedClientSecret = "".PadLeft(this.TeamsConfig.ClientSecret.Length, '*');
                sb.AppendLine("- ClientSecret = " + obfuscatedClientSecret);
                sb.AppendLine("- ListeningAddress = " + this.TeamsConfig.ListeningAddress);
                // The subscription values are printed from the class fields, which are the same
                // values placed into TeamsConfig.
                sb.AppendLine("- ChangeType = " + _graph_changetype);
                sb.AppendLine("- Resource = " + _graph_resource);
                sb.AppendLine($"- SubscriptionExpirationMinutes = {_graph_subscriptionexpirationminutes}");
                sb.AppendLine("- ClientState = " + _graph_clientstate);

                // Webex details appear only when Connected has a value and that value is true.
                if (WebexConnection != null)
                {
                    if (WebexConnection.Connected.HasValue)
                    {
                        if (WebexConnection.Connected.Value)
                        {
                            sb.AppendLine();
                            sb.AppendLine("Webex Config - ");
                            sb.AppendLine($"- Enabled = {WebexConnection.Enabled}");
                            sb.AppendLine("- ClientId = " + WebexConnection.webexClientId);
                            obfuscatedClientSecret = "".PadLeft(WebexConnection.webexClientSecret.Length, '*');
                            sb.AppendLine("- ClientSecret = " + obfuscatedClientSecret);
                            if (UseFedRampWebex)
                            {
                                sb.AppendLine("- Use fedramp = true");
                            }
                        }
                    }
                }

                // Printed only once mailbox polling has been configured by a ConfigSetToConfig
                // call.
                if (GraphMailboxConfig != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("Mailbox Polling - ");
                    sb.AppendLine("- ClientId = " + this.GraphMailboxConfig.ClientId);
                    sb.AppendLine("- TenantId = " + this.GraphMailboxConfig.TenantId);
                    var obfuscatedMailboxClientSecret = "".PadLeft(this.GraphMailboxConfig.ClientSecret.Length, '*');
                    sb.AppendLine("- ClientSecret = " + obfuscatedMailboxClientSecret);
                }
                sb.AppendLine();
                sb.AppendLine("Proxy Details - ");
                sb.AppendLine($"- Use proxy server for Webex = {ProxyServerConnectWebex}");
                sb.AppendLine($"- Use proxy server for Video Systems = {ProxyServerConnectVideoSystems}");
                sb.AppendLine($"- Use proxy server for Calendar APIs = {UseProxyServerCalendars}");

                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }
    }
}
