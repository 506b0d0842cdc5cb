/*
 * Builds the application's Config object from a list of configuration-setting rows read from the
 * database, and post-processes the result. MapConfigResult first applies the bootstrap data, then
 * walks every row. A switch on the row's ConfigId deserializes the row's JSON Value into the
 * matching model and copies it onto Config. Rows with other ids are ignored. Once all rows are
 * read, it disables every bridge but the chosen one, decrypts passwords, adds room addresses to
 * endpoints and derives the meeting-removal delay. Any exception stops the mapping, is logged and
 * is swallowed, which leaves the Config partly filled.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Appliance;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using static DorviLia.Appliance.Core.Library.Config.AdvancedConfigNameHelper;
using DorviLia.Config.Library.DbModels;

namespace DorviLia.ConferenceControl.ConfigManagement
{
    public class ConfigAdapter
    {

        private readonly ILogger<ConfigAdapter> _logger;
        /// <summary>
        /// Bootstrap data that is copied onto every Config before any database row is applied.
        /// </summary>
        private readonly BootstrapPersistentData _bootstrapConfig;

        public ConfigAdapter(ILogger<ConfigAdapter> logger, BootstrapPersistentData bootstrap)
        {
            _logger = logger;
            _bootstrapConfig = bootstrap;
        }

        /// <summary>
        /// Returns a new Config even when queryRes is null or empty; in that case no field is
        /// mapped, not even the bootstrap data.
        /// </summary>
        public Models.Config.Config GetConfig(List<ConfigurationSetting> queryRes)
        {
            var config = new Models.Config.Config();
            MapConfigResult(config, queryRes);
            return config;
        }

        public void MapConfigResult(Models.Config.Config config, List<ConfigurationSetting> queryRes)
        {
            // Nothing is changed on the given config for a null config, a null list or an empty
            // list, so callers keep whatever values it already had.
            if (config == null || queryRes == null || queryRes.Count == 0) return;

            // A failure in any case stops the loop at that row; later rows and the post-processing
            // after the loop are then skipped.
            try
            {
                Helpers.Helpers.AddBoostrapConfigData(config,_bootstrapConfig);
                // The version is taken from the first row only, on the assumption that every row
                // in the list belongs to the same configuration set.
                config.ConfigVersion = queryRes[0].ConfigurationSetId;
                foreach (var entity in queryRes)
                {
                    // A row with a null Value is skipped, so the field it would set keeps its
                    // earlier or default value.
                    if (entity.Value == null) continue;
                    // Every case ends with continue, which moves to the next row of the foreach;
                    // the last row with a given ConfigId wins.
                    switch (entity.ConfigId)
                    {
                        case 17:
                            {
                                var webexConfigs = JsonConvert.DeserializeObject<List<ConfigDBbridgeModel>>(entity.Value);
                                // The bridge list is rebuilt from this row alone, so bridges from
                                // an earlier mapping do not survive.
                                config.BridgeConfigs.Clear(); // we are getting a fresh list 

                                // saving webex connnectio Specifically as we need it for all connection, and then also for 
                                // bridge connection separately. So we first create the connection. And then use it in both
                                foreach (var bridgeConfig in webexConfigs.Where(b => b.Enabled))
                                {
                                    // Only enabled entries whose ApiIntegration list contains 7
                                    // become BridgeConfigs. This test is separate from the
                                    // connection test below, so one entry can feed both.
                                    if (bridgeConfig.ApiIntegration.Exists(b => b == 7))
                                    {
                                        config.BridgeConfigs.Add(new BridgeConfig(bridgeConfig));
                                    }

                                    // we are getting the webex data to set the connection
                                    if (bridgeConfig.ConnectionType == 14
                                        || bridgeConfig.ConnectionType == 17
                                        || bridgeConfig.ConnectionType == 15
                                        || bridgeConfig.ConnectionType == 18
                                        || bridgeConfig.ConnectionType == 19)
                                    {
                                        // Each enabled entry with a matching ConnectionType
                                        // replaces the previous connection, so the last one in the
                                        // list wins. Enabled is always true here because disabled
                                        // entries are filtered out above.
                                        var webexConnection = new WebexConnection
                                        {
                                            webexClientId = bridgeConfig.WebexClientId,
                                            webexClientSecret = bridgeConfig.WebexClientSecret,
                                            refreshToken = bridgeConfig.RefreshToken,
                                            Enabled = bridgeConfig.Enabled
                                        };
                                        config.WebexConnection = webexConnection;
                                        // Set only for connection types 15 and 19, and recomputed
                                        // by each matching entry, so it follows the same last-wins
                                        // rule as the connection.
                                        config.UseFedRampWebex = bridgeConfig.ConnectionType == 15
                                                                    || bridgeConfig.ConnectionType == 19;
                                    }


                                }
                                continue;
                            }

                        case 1000:
                            {
                                var apikey = JsonConvert.DeserializeObject<ConfigLicenseAPIkeyModel>(entity.Value);
                                // Only the ApiKey field of the deserialized object is kept.
                                config.LicenseAPIkey = apikey.ApiKey;
                                continue;
                            }
                        case 1110:
                            {
                                var advanced = JsonConvert.DeserializeObject<List<AdvancedconfigItem>>(entity.Value);

                                // Cleared before the null or empty check, so a row holding an
                                // empty array removes all advanced settings.
                                config.AdvancedSettings.Clear();

                                if (advanced?.Count > 0)
                                {
                                    // Entries without an Id are dropped; a repeated Id overwrites
                                    // the earlier value, while the FirstOrDefault lookups below
                                    // still see the first entry.
                                    foreach (var pair in advanced.Where(pair => !string.IsNullOrEmpty(pair?.Id)))
                                    {
                                        config.AdvancedSettings[pair.Id] = pair.Name;
                                    }

                                    // Use suite license key from config instead of config file
                                    var setting = advanced.FirstOrDefault(pair => pair.Id.Equals(Suite.SuiteOfflineLicense));
                                    // The license key is overridden only by a non-empty value;
                                    // otherwise it keeps whatever the bootstrap data or the
                                    // default gave it.
                                    if (setting != null && !string.IsNullOrEmpty(setting.Name))
                                    {
                                        config.LicenseKey = setting.Name;
                                    }

                                    // disable people counter readings

                                    var setting2 = advanced.FirstOrDefault(pair => pair.Id.Equals("control.disablepeoplecounterreadings"));
                                    if (setting2 != null && !string.IsNullOrEmpty(setting2.Name))
                                    {
                                        var val = setting2.Name;
                                        // Only the exact lowercase text "true" disables the
                                        // readings; for example "True" or "yes" leave them
                                        // enabled. If the setting is absent, the flag is not
                                        // touched.
                                        config.EnablePeopleCounterReadings = !"true".Equals(val);

                                    }


                                    /****** Enable/disable message bar ******/

                                    // Disable message bar by default
                                    config.HasMessageBar = false;

                                    // Only the presence of a non-empty value is checked, and the
                                    // value itself is not read; the flag was reset to false just
                                    // above, so it depends only on this row.
                                    var setting3 = advanced.FirstOrDefault(pair => pair.Id.Equals(Suite.SuiteMessageBar));
                                    if (setting3 != null && !string.IsNullOrEmpty(setting3.Name))
                                    {

                                        // Some reson in other parts, in some files, 'control.messagebar' is not lower
                                        // that's why we are using Equals method (that is casing sensitive), instead of
                                        // using ToLower now.
                                        config.HasMessageBar = true;
                                    }

                                    // Reset first so that removing the setting clears the domain
                                    // instead of keeping an older one.
                                    config.SipB2BUserAgentDomain = "";

                                    var setting6 = advanced.FirstOrDefault(pair => pair.Id.Equals(AdvancedConfigNameHelper.Join.SipB2BUserAgentDomain));

                                    if (setting6 != null && !string.IsNullOrEmpty(setting6.Name))
                                    {
                                        config.SipB2BUserAgentDomain = setting6.Name;
                                    }

                                    var sqquery = advanced.FirstOrDefault(pair => pair.Id.Equals("control.disablewarnings"));
                                    if (sqquery != null && !string.IsNullOrEmpty(sqquery.Name))
                                    {
                                        var val1 = sqquery.Name;
                                        // Same rule as the people-counter flag: only an exact
                                        // "true" turns the warning off.
                                        config.EnableOBTPWarning = !"true".Equals(val1);
                                    }
                                    var archiveMeetingsDelayQuery = advanced.FirstOrDefault(pair => pair.Id.Equals(AdvancedConfigNameHelper.Join.ArchiveMeetingsDelayMinutes));
                                    if (archiveMeetingsDelayQuery != null && !string.IsNullOrEmpty(archiveMeetingsDelayQuery.Name))
                                    {
                                        // The return value of TryParse is ignored, so a
                                        // non-numeric value such as "abc" stores 0.
                                        int.TryParse(archiveMeetingsDelayQuery.Name, out var archiveMeeting);
                                        config.JoinArchiveMeetingsDelayMinutes = archiveMeeting;
                                    }

                                    // Outside debug builds this continue moves on to the next row,
                                    // so the profiler flags keep their previous values.
                                    if (!Basic.IsInDebug()) continue;

                                    var profilerQuery = advanced.FirstOrDefault(pair => pair.Id.Equals(AdvancedConfigNameHelper.Control.ProfilerOn));
                                    config.IsMiniprofilerOn = profilerQuery?.isName_trueYes ?? false;
                                    // The SQL profiler flag is read only when the mini profiler is
                                    // on; otherwise it is left unchanged.
                                    if (!config.IsMiniprofilerOn) continue;

                                    var profilerSqlQuery = advanced.FirstOrDefault(pair => pair.Id.Equals(AdvancedConfigNameHelper.Control.SqlProfilerOn));
                                    config.IsSqlProfilerOn = profilerSqlQuery?.isName_trueYes ?? false;
                                }

                                continue;

                            }

                        case 2023:
                            {
                                // The row holds a bare JSON integer. Values other than 5 and 4
                                // leave ChosenBridgeConnectionType unchanged, and then the bridge
                                // filter after the loop may not run.
                                var bridgeType = JsonConvert.DeserializeObject<int>(entity.Value);
                                if (bridgeType == 5)
                                {
                                    config.ChosenBridgeConnectionType = "ciscocms";
                                }

                                if (bridgeType == 4)
                                {
                                    config.ChosenBridgeConnectionType = "pexip";
                                }
                                continue;
                            }
                        case 2022:
                            {
                                var bridgeConfigFilterDomains = JsonConvert.DeserializeObject<List<string>>(entity.Value);
                                // Each domain gets a new random Guid as its Id, so mapping the
                                // same row twice gives different Ids for the same domains.
                                config.PrivacyFilterDomains.Clear();

                                foreach (var val in bridgeConfigFilterDomains)
                                {
                                    var filterModel = new FilterDomain { Id = Guid.NewGuid().ToString(), Domain = val };
                                    config.PrivacyFilterDomains.Add(filterModel);
                                }


                                continue;
                            }
                        case 1066:
                            {
                                var videoEndpointsDatas = JsonConvert.DeserializeObject<List<CoreEndpointResponse>>(entity.Value);

                                // Only the "endpoints" key of the dictionary is cleared and
                                // refilled, and only enabled endpoints are kept.
                                config.CoreDBvideoEndpoints["endpoints"].Clear();
                                if (!videoEndpointsDatas.Any()) continue;
                                config.CoreDBvideoEndpoints["endpoints"]
                                    .AddRange(videoEndpointsDatas.Where(e => e.Enabled));
                                continue;
                            }

                        case 64:
                            {
                                var videoRoomsDatas = JsonConvert.DeserializeObject<List<CoreVideRoomResponse>>(entity.Value);
                                // Rooms follow the same rule as endpoints: an empty list clears
                                // the rooms, and disabled rooms are dropped.
                                config.CoreDBvideoRooms.Clear();
                                if (!videoRoomsDatas.Any()) continue;
                                config.CoreDBvideoRooms.AddRange(videoRoomsDatas.Where(v => v.Enabled));
                                continue;
                            }

                        case 1024:
                            {
                                // The proxy rows (1024–1027) each hold a JSON string and are
                                // copied as they are; the password is decrypted later, in
                                // DecryptConfigPasswords.
                                var serverAddress = JsonConvert.DeserializeObject<string>(entity.Value);
                                config.ProxyServerAddress = serverAddress;
                                continue;
                            }
                        case 1025:
                            {
                                var serverPort = JsonConvert.DeserializeObject<string>(entity.Value);
                                config.ProxyServerPort = serverPort;
                                continue;
                            }
                        case 1026:
                            {
                                var serverUsername = JsonConvert.DeserializeObject<string>(entity.Value);
                                config.ProxyServerUsername = serverUsername;
                                continue;
                            }
                        case 1027:
                            {
                                var serverPass = JsonConvert.DeserializeObject<string>(entity.Value);
                                config.ProxyServerPassword = serverPass;
                                continue;
                            }
                        case 1033:
                            {
                                var use = JsonConvert.DeserializeObject<bool>(entity.Value);
                                config.UseProxyForWebex = use;
                                continue;
                            }

                        case 1038:
                            {
                                // A JSON null gives 0 minutes; the end buffer below follows the
                                // same rule.
                                var joinBufferMinutes = JsonConvert.DeserializeObject<int?>(entity.Value);
                                config.JoinConferenceStartBufferMinutes = joinBufferMinutes ?? 0;
                                continue;
                            }
                        
                        case 1039:
                            {
                                var joinBufferMinutes = JsonConvert.DeserializeObject<int?>(entity.Value);
                                config.JoinConferenceEndBufferMinutes = joinBufferMinutes ?? 0;
                                continue;
                            }

                        case 160: // OAuth values saved in an object
                            {
                                var oauthConfig = JsonConvert.DeserializeObject<KeyclaokOAuthProviderConfig>(entity.Value);
                                config.OAuthServerConfig.IdentityServerUrl = oauthConfig.ServerAddress;
                                config.OAuthServerConfig.IdentityServerRealm = oauthConfig.Realm;
                                config.OAuthClientConfig.ClientId = oauthConfig.ControlClientId;
                                config.UseOAuth = oauthConfig.KeycloakOn;
                                config.OAuthServerConfig.IdentityServerPublicKey = oauthConfig.PublicKey;
                                // An empty server address leaves uri null, and the Instance
                                // assignment below is then skipped.
                                var uri = !string.IsNullOrEmpty(oauthConfig.ServerAddress) ? new Uri(oauthConfig.ServerAddress) : null;

                                if (uri != null)
                                {
                                    // Keeps only the scheme and host. For example, an https
                                    // address with a port and a path gives https plus the host
                                    // name, without the port or the path.
                                    config.OAuthServerConfig.Instance = uri?.Scheme + "://" + uri?.Host;
                                }
                                // Runs even when uri is null; null parts join as empty text, so
                                // the result is then only the separators and /control.
                                config.OAuthClientConfig.RedirectUri = uri?.Scheme + "://" + uri?.Host + "/control";

                                continue;
                            }
                    }
                }

                // Disable bridge configs except the chosen one
                foreach (var bridgeConfig in config.BridgeConfigs)
                {
                    // With no chosen type, every bridge keeps its current Disabled flag. With a
                    // chosen type, a bridge stays enabled only when its BridgeType equals that
                    // string exactly.
                    if (!string.IsNullOrEmpty(config.ChosenBridgeConnectionType))
                    {
                        bridgeConfig.Disabled = !config.ChosenBridgeConnectionType.Equals(bridgeConfig.BridgeType);
                    }
                }

                // Runs after the loop, so it sees every field that the rows set.
                Helpers.Helpers.DecryptConfigPasswords(config, _logger);

                // Runs only after both the endpoint and room lists have been rebuilt by their
                // rows.
                config.AddRoomAddressToEndPoints();
                SetPostponeRemovingMeetingFromList(config);
            }
            catch (Exception e)
            {
                // The exception is logged with its full text; the caller is not told that mapping
                // failed.
                _logger.JalviviaError($"Could not deserialize fetched config {e}");
            }
        }

        /// <summary>
        /// Uses the smaller of the end buffer and the archive delay. For example, an end buffer of
        /// 10 and an archive delay of 5 give 5, while an archive delay of 20 keeps 10. Run after
        /// the loop so both values are final.
        /// </summary>
        private void SetPostponeRemovingMeetingFromList(Models.Config.Config config)
        {
            // We use the database settings, if there is any
            config.PostponeRemovingMeetingFromList = config.JoinConferenceEndBufferMinutes;
            if (config.JoinArchiveMeetingsDelayMinutes < config.JoinConferenceEndBufferMinutes)
            {
                config.PostponeRemovingMeetingFromList = config.JoinArchiveMeetingsDelayMinutes;
            }
        }   

       }
}
