/*
 * Fills the shared ConfigModel from a ChangedConfigurationSet so that the other config classes can
 * read their settings from it. The constructor loads the current configuration once, and
 * GetConfigValues can be called again later with a new set. Each call rebuilds the rooms and video
 * systems lists, keeping only enabled entries. It then picks the Webex and Microsoft Graph
 * connections and the Graph endpoint URLs, and copies the proxy, buffer and meeting settings.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.EndpointLogistics.Models;
using DorviLia.Config.Library.Models.ViewModels;
using RoomsViewModel = DorviLia.Appliance.Core.Library.Config.Models.RoomsViewModel;

namespace DorviLia.EndpointLogistics.Config
{
    public class ConfigSupplier
    {
        readonly ConfigModel _config;
        private readonly IConfigReader _configReader;
        readonly ILogger<ConfigSupplier> _logger;
        public ConfigSupplier(ILogger<ConfigSupplier> logger, ConfigModel config, IConfigReader configReader)
        {
            _logger = logger;
            _config = config;
            _configReader = configReader;
           
            // A null result leaves the model untouched, so its lists keep whatever they held
            // before.
            var configinfo = _configReader.GetConfigDirect();
            

            if (configinfo != null)
            {
                GetConfigValues(configinfo);
            }
            
        }
        
        public void GetConfigValues(ChangedConfigurationSet config)
        {
            // Clearing first makes each call replace the lists; without it a second call would
            // append duplicates of every room and video system.
            _config.Rooms.Clear();
            _config.VideoSystems.Clear();
            
            // The null-conditional yields null when the setting is absent, and then nothing is
            // added; only entries with Enabled set are kept.
            var rooms = config.GetSingleConfiguration<List<RoomsViewModel>>(ConfigIds.RoomSettings)?.Where(r => r.Enabled);
            if (rooms != null)
                _config.Rooms.AddRange(rooms);
            var videoSystems = config.GetSingleConfiguration<List<VideoSystemViewModel>>(ConfigIds.VideoSystem)?.Where(r => r.Enabled);
            if (videoSystems != null)
                _config.VideoSystems.AddRange(videoSystems);
            // Advanced config entries are not filtered by Enabled and serve only as the fallback
            // source for the Graph URLs below.
            var advconf =
                config.GetSingleConfiguration<List<AdvancedconfigItem>>(ConfigIds.AdvancedConfig);

            var webex = config.GetSingleConfiguration<List<WebexConnection>>(ConfigIds.WebexConfig)?.Where(r => r.Enabled);

            // Only the first enabled connection of these three Webex types is used, and any other
            // connection types are ignored.
            var webexConect = webex?.FirstOrDefault(con =>
                con.ConnectionType == ConnectionType.CISCO_FEDRAMP_WEBEX ||
                con.ConnectionType == ConnectionType.CISCO_WEBEX ||
                con.ConnectionType == ConnectionType.CISCO_WEBEX_V2);
            if (webexConect != null)
            {

                // Only four fields are copied into a new object; the FedRAMP choice is recorded
                // separately in UseFedRampWebex on the next line.
                var webexconn = new WebexConnection
                {
                    webexClientId = webexConect.webexClientId,
                    webexClientSecret = webexConect.webexClientSecret,
                    refreshToken = webexConect.refreshToken,
                    Enabled = webexConect.Enabled
                };
                _config.WebexConnection = webexconn;
                _config.UseFedRampWebex = webexConect.ConnectionType == ConnectionType.CISCO_FEDRAMP_WEBEX;
            }


            var graph = config.GetSingleConfiguration<List<CalendarConnectionTypeViewModel>>(ConfigIds.CalendarConfig)?.Where(r => r.Enabled);
            // Booking credentials must come from an enabled connection that lists the Booking
            // integration and is one of the three Graph connection types.
            _config.BookingGraphCredentials = graph?.FirstOrDefault(con => con.ApiIntegration.Contains(APIIntegration.Booking) && (con.ConnectionType == ConnectionType.GRAPH || con.ConnectionType == ConnectionType.US_GOV_L4_GRAPH || con.ConnectionType == ConnectionType.US_GOV_L5_DOD_GRAPH));
            // The L4 and L5 government types use fixed URLs from GraphUrlConfigs. Plain GRAPH, or
            // no booking connection at all, takes the URLs from the advanced config entries, which
            // become null when the matching Id is missing.
            if (_config.BookingGraphCredentials?.ConnectionType == ConnectionType.US_GOV_L4_GRAPH)
            {
                _config.MicrosoftGraphApiUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl;
                _config.MicrosoftGraphAuthUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl;
            }
            else if (_config.BookingGraphCredentials?.ConnectionType == ConnectionType.US_GOV_L5_DOD_GRAPH)
            {
                _config.MicrosoftGraphApiUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl;
                _config.MicrosoftGraphAuthUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl;
            }
            else
            {
                _config.MicrosoftGraphApiUrl = advconf?.FirstOrDefault(x => x.Id == AdvancedConfigNameHelper.Join.GraphApiEndpoint)?.Name;
                _config.MicrosoftGraphAuthUrl = advconf?.FirstOrDefault(x => x.Id == AdvancedConfigNameHelper.Join.GraphAuthEndpoint)?.Name;
            }

            // Decrypt is called on the object now held by the model, so later readers of
            // BookingGraphCredentials get the decrypted values.
            if (_config.BookingGraphCredentials == null)
                _logger.JalviviaWarning("No Graph calendar connection configured");
            else
                _config.BookingGraphCredentials.Decrypt();

            // Unlike booking, the bot connection is matched only on the BotCalling integration,
            // with no check on connection type.
            _config.BotGraphCredentials =
                graph?.FirstOrDefault(con => con.ApiIntegration.Contains(APIIntegration.BotCalling));
            if (_config.BotGraphCredentials != null)
                _config.BotGraphCredentials.Decrypt();
            
            // Dial-out is turned on only when a bot connection was found.
            _config.DialOutEnabled = _config.BotGraphCredentials != null;
            // Proxy values are stored as read; the password is decrypted later with tryDecrypt by
            // ProxyFromConfig and WebProxyFactory.
            _config.ProxyServerAddress = config.GetSingleConfiguration<string>(ConfigIds.ProxyServerAddress);
            _config.ProxyServerPort = config.GetSingleConfiguration<string>(ConfigIds.ProxyServerPort);
            _config.ProxyServerUsername = config.GetSingleConfiguration<string>(ConfigIds.ProxyServerUsername);
            _config.ProxyServerPassword = config.GetSingleConfiguration<string>(ConfigIds.ProxyServerPassword);
            _config.UseProxyForSynergyCloud = config.GetSingleConfiguration<bool>(ConfigIds.UseProxyForSynergyCloud);
            _config.UseProxyForWebex = config.GetSingleConfiguration<bool>(ConfigIds.UseProxyForWebex);
            _config.UseProxyServerCalendars = config.GetSingleConfiguration<bool>(ConfigIds.UseProxyServerCalendars);
            _config.BufferStartMinutes = config.GetSingleConfiguration<int>(ConfigIds.BufferStartMinutes);
           _config.BufferEndMinutes = config.GetSingleConfiguration<int>(ConfigIds.BufferEndMinutes);
           _config.PreferedMeetingType = config.GetSingleConfiguration<VideoMeetingType>(ConfigIds.PreferedMeetingType);
           // This line must run after VideoSystems is refilled above, because
           // IsBookingMacroEnabled reads that list.
           _config.BookingMacroEnabled = IsBookingMacroEnabled();
            _config.MacroActOnBehalfOfEmail  = config.GetSingleConfiguration<string>(ConfigIds.PairwisekeyV2);
        }

        /// <summary>
        /// Returns true when at least one loaded video system has macros with InRoomBooking set; an
        /// empty list gives false.
        /// </summary>
        internal bool IsBookingMacroEnabled() =>
            _config.VideoSystems.Any(v => v.VideosystemMacros != null && v.VideosystemMacros.InRoomBooking);
        

    }
}
