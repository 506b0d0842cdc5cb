/*
 * Loads the stored configuration as one V2 model and saves chosen parts of it back with a
 * freshness check, then deploys it. Reads fetch the rows for a fixed list of config ids and
 * convert them from V1 rows into a `FullConfig`. Each typed `SaveAndDeploy` overload follows the
 * same steps: reload the full config, replace one part, and pass the ids that part maps to into
 * the shared save path. That path converts V2 back to V1 rows and writes only the requested ids
 * inside one transaction. It then deploys, commits, and notifies listeners. Writes are rejected
 * with `OutdatedException` when a row no longer matches the freshness the caller loaded.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Helpers;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Utils;
using DbConfig = DorviLia.Config.Library.Models.DatabaseModels.Config;
using System.Data;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;
using MCU = DorviLia.Config.Library.Models.Connections.MCU;
namespace DorviLia.ConfigV2.Services
{
    /// <summary>
    /// Holds no mutable instance state beyond its injected services. Every save works on a config
    /// freshly read from the database rather than on a cached copy.
    /// </summary>
    public class ConfigV2RepoService : IConfigV2RepoService
    {
        /// <summary>
        /// Source of the V1 config rows; used for bulk reads, row updates, the not-updated check,
        /// reset and deployment.
        /// </summary>
        private readonly IDbHandlerConfigV1 _dbHandler;
        private readonly AuthenticationStateProvider _authenticationStateProvider;
        private readonly NavigationManager _navigationManager;
        private readonly IConfigurationV1ToV2Converter _converterToV2;
        private readonly IConfigurationV2ToV1Converter _converterToV1;
        private readonly ConfigValidator _configValidator;
        private readonly ILogger<ConfigV2RepoService> _logger;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives a deep copy of each config after its transaction commits.
        /// </summary>
        private readonly ConfigNotificationService _configNotificationService;
        //The config ids that are saved together when the conference settings are saved
        private static readonly List<ConfigIds> ConferenceSettingsConfigIds =
        [
            ConfigIds.InspectionInterval,
            ConfigIds.PreStartTime,
            ConfigIds.OnvifRegistration,
            ConfigIds.MaxActiveMeetingsReminderTimeWindowMinutes,
            ConfigIds.MaxActiveMeetingsAllowedReminderAccess,
            ConfigIds.MaxActiveMeetingsAllowedPostBooking,
            ConfigIds.MaxActiveMeetingsAllowedOnTheGoBooking,
            ConfigIds.UserDomain,
            ConfigIds.AIPermission,
            ConfigIds.ShowBookingTravelTime,
        ];

        /// <summary>
        /// The dial-in settings saved together by the `DialInConfig` overload. They are also spread
        /// into `_configIds` so the known-id check accepts them.
        /// </summary>
        private static readonly List<ConfigIds> DialInConfigIds =
        [
            ConfigIds.DialInPrefix,
            ConfigIds.DialInThirdPartyPrefix,
            ConfigIds.DialInDefaultTemplates,
            ConfigIds.DialInIntent,
            ConfigIds.DialInDeepLink,
            ConfigIds.DialInPromoRight,
            ConfigIds.DialInPromoLeft,
            ConfigIds.DialInThanksMessage,
            ConfigIds.DialInScheduledError,
            ConfigIds.DialInNoShowMessage,
            ConfigIds.DialInNotFoundMessage,
            ConfigIds.DialInEndedMessage,
            ConfigIds.DialInTitle,
            ConfigIds.DialInSubtitle,
            ConfigIds.DialInLogo,
            ConfigIds.DialInBackgroundColor,
            ConfigIds.DialInButtonText,
            ConfigIds.DialInFooter,
            ConfigIds.DialInEnabled,
        ];

        /// <summary>
        /// Every id read to build a `FullConfig`, and the whitelist that `SaveAndDeployConfigIds`
        /// checks requested ids against. It includes one id per email template definition in
        /// `EmailTemplateCatalog`, so adding a template there makes it loadable and savable without
        /// editing this list.
        /// </summary>
        private readonly List<ConfigIds> _configIds =
        [
            ..DialInConfigIds,
            ..ConferenceSettingsConfigIds,
            ConfigIds.SystemSettings2,
            ConfigIds.CiscoTMSServer,
            ConfigIds.CiscoTMSPhonebookID,
            ConfigIds.ControlServiceTimeout,
            ConfigIds.ConnectionsV2,
            ConfigIds.TlsSettingsV1,
            ConfigIds.JoinById,
            ConfigIds.Devices,
            ConfigIds.RoomsV8,
            ConfigIds.VideoSystems,
            ConfigIds.OneButtonToPushEnabled,
            ConfigIds.ShortCodeDomain,
            ConfigIds.OnPremCalLookAheadAndBehind,
            ConfigIds.OnPremCalEditSubjectAndDescription,
            ConfigIds.OneButtonToPushConfiguration,
            ConfigIds.OneButtonToPushRegexp,
            ConfigIds.OneButtonToPushMessagesMap,
            ConfigIds.TeamsRootCert,
            ConfigIds.LetsEncryptFullchain,
            ConfigIds.LetsEncryptPrivateKey,
            ConfigIds.ProxyEnabled,
            ConfigIds.ProxyIgnoreHosts,
            ConfigIds.ProxyHost,
            ConfigIds.ProxyPort,
            ConfigIds.ProxyTestURL,
            ConfigIds.ProxyUsername,
            ConfigIds.ProxyPassword,
            ConfigIds.ProxyAdditionalHosts,
            ConfigIds.ProxyAdditionalHostsRoot,
            ConfigIds.AnonUrlsToSkip,
            ConfigIds.SmallerLicence,
            ConfigIds.SystemSettings,
            ..EmailTemplateCatalog.Definitions.Select(d => d.ConfigId),
        ];

        public ConfigV2RepoService(IDbHandlerConfigV1 dbHandler, IConfigurationV1ToV2Converter converterToV2, 
            IConfigurationV2ToV1Converter converterToV1, ConfigValidator configValidator, ILogger<ConfigV2RepoService> logger, 
            IDbConnectionFactory dbConnectionFactory, ConfigNotificationService configNotificationService, 
            AuthenticationStateProvider authenticationStateProvider, NavigationManager navigationManager)
        {
            _dbHandler = dbHandler;
            _authenticationStateProvider = authenticationStateProvider;
            _navigationManager = navigationManager;
            _converterToV2 = converterToV2;
            _converterToV1 = converterToV1;
            _configValidator = configValidator;
            _logger = logger;
            _dbConnectionFactory = dbConnectionFactory;
            _configNotificationService = configNotificationService;
        }

        /// <summary>
        /// Each call reads the database again and returns a new `FullConfig`, so callers never
        /// share an instance.
        /// </summary>
        public Task<FullConfig> GetSavedConfig()
        {
            return GetSavedConfigFromDb();
        }

        public async Task<List<MCU>> GetVmrProvisioningConnections()
        {
            // Reads only the connections row, not the whole config, because only the MCU list is
            // needed.
            var rows = await _dbHandler.GetConfigsBulk(
                [ConfigIds.ConnectionsV2],
                DbHandler.ConfigurationsSetType.Default);
            var connectionRawJson = rows.FirstOrDefault()?.Value;
            // Keeps MCU connections that list Cisco TMS among their API integrations. It then
            // projects each into a new object carrying only id, name, address, type and locations,
            // with null locations turned into an empty list and `ApiIntegration` narrowed to Cisco
            // TMS alone.
            return ConnectionsHelper.GetConnections(connectionRawJson)
                .OfType<MCU>()
                .Where(c => c.ApiIntegration?.Contains(APIIntegration.CiscoTMS) == true)
                .Select(c => new MCU
                {
                    Id = c.Id,
                    Name = c.Name,
                    address = c.address,
                    ConnectionType = c.ConnectionType,
                    locations = c.locations ?? new List<string>(),
                    ApiIntegration = [APIIntegration.CiscoTMS],
                })
                .ToList();
        }

        private async Task<FullConfig> GetSavedConfigFromDb()
        {
            _logger.JalviviaTrace("Loading config");
            // The rows carry V1 values. The converter fills the new `FullConfig` from them in
            // place.
            var dbRows = await _dbHandler.GetConfigsBulk(_configIds, DbHandler.ConfigurationsSetType.Default);
            var fullConfig = new FullConfig();
            _converterToV2.RefreshV2FromV1(dbRows, fullConfig);

            // Takes the freshness of the first returned row. With no rows this is
            // `default(DateTime)`. Callers hand this value back on save as the expected freshness.
            fullConfig.DataFreshness = dbRows.Select(row => row.DataFreshness).FirstOrDefault();
            return fullConfig;
        }

        /// <summary>
        /// These SaveAndDeploy functions will throw an exception if one of the configurations was changed since it was loaded.
        /// </summary>
        public async Task<DateTime> SaveAndDeploy(List<GraphConnection> graphConnections, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            // Each chunk overload reloads the saved config, swaps in one section, and saves only
            // that section's ids. Other sections are converted too, but their rows are not
            // written.
            var config = await GetSavedConfigFromDb();
            config.GraphConnections = graphConnections;
            return await SaveAndDeployConfigIds(config, [ConfigIds.ConnectionsV2], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(List<GoogleCalendarWithUserAccount> googleConnections, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Google, Graph, EWS, Cisco Meeting Server, Webex and gateway connections all live in
            // the single ConnectionsV2 row, so saving any of them rewrites that whole row from the
            // reloaded config.
            config.GoogleConnections = googleConnections;
            return await SaveAndDeployConfigIds(config, [ConfigIds.ConnectionsV2], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(List<EwsConnection> ewsConnections, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Same ConnectionsV2 row as the other connection overloads. The other connection kinds
            // come from the database copy just loaded.
            config.EwsConnections = ewsConnections;
            return await SaveAndDeployConfigIds(config, [ConfigIds.ConnectionsV2], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(List<CiscoMeetingServerConnection> connections, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Same ConnectionsV2 row as the other connection overloads.
            config.CiscoMeetingServerConnections = connections;
            return await SaveAndDeployConfigIds(config, [ConfigIds.ConnectionsV2], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(JoinByIdConfig joinById, DateTime dataFreshness, string user = "",
            string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Join-by-id settings map to their own single id.
            config.JoinById = joinById;
            return await SaveAndDeployConfigIds(config, [ConfigIds.JoinById], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(List<VmrPoolViewModel> pools, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Pools are normalised first. Each is then checked against the TMS-enabled MCUs, so a
            // pool referring to an MCU outside that list can fail validation before anything is
            // written.
            config.VmrPools = VmrPoolHelper.PrepareForSave(pools);
            var mcus = await GetVmrProvisioningConnections();
            foreach (var pool in config.VmrPools)
            {
                VmrPoolHelper.ValidatePool(pool, mcus);
            }
            // Clear now-dangling VmrPoolId refs on video systems whose pool was deleted or downgraded.
            foreach (var video in config.VideoSystems
                .Where(v => config.VmrPools.All(p => p.Id != v.VmrPoolId)))
            {
                video.VmrPoolId = string.Empty;
            }

            // Saves VideoSystems and RoomsV8. Because Devices is not in the list, `SaveDraft`
            // keeps the stored rooms and only strips references to deleted pools.
            return await SaveAndDeployConfigIds(
                config,
                [ConfigIds.VideoSystems, ConfigIds.RoomsV8],
                dataFreshness,
                user,
                triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(
            List<EmailTemplate> templates,
            DateTime dataFreshness,
            string user = "",
            string triggeredFromPage = "")
        {
            // An empty list writes nothing and returns the caller's freshness unchanged, without
            // touching the database.
            if (templates.Count == 0)
            {
                return dataFreshness;
            }

            // Rejects repeated config ids. For example, three templates where two share an id give
            // 2 distinct ids against a count of 3, which throws.
            if (templates.Select(t => t.ConfigId).Distinct().Count() != templates.Count)
            {
                throw new ValidationException("An email template can only be included once per save.");
            }

            var config = await GetSavedConfigFromDb();
            foreach (var template in templates)
            {
                // Data-annotation validation runs on each template before it is placed. The first
                // invalid template throws and stops the whole save.
                Validator.ValidateObject(
                    template,
                    new ValidationContext(template),
                    validateAllProperties: true);

                // A template can only replace one already present in the loaded config. It is
                // written back at the same index, so list order is kept.
                var index = config.EmailTemplates.FindIndex(t => t.ConfigId == template.ConfigId);
                if (index < 0)
                {
                    throw new ValidationException("This email template is not available in the saved configuration.");
                }

                // Defensive deep copy: never store a reference the caller may still mutate.
                config.EmailTemplates[index] = template.DeepClone();
            }

            // Only the config ids of the submitted templates are written. Other templates stay as
            // stored.
            return await SaveAndDeployConfigIds(
                config,
                templates.Select(t => t.ConfigId).ToList(),
                dataFreshness,
                user,
                triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(TeamsCertificateConfig teamsRootCertificate, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // The Teams root certificate and the Let's Encrypt chain and key are written together
            // as three ids.
            config.TeamsCertificateConfig = teamsRootCertificate;
            return await SaveAndDeployConfigIds(
                config,
                [ConfigIds.TeamsRootCert, ConfigIds.LetsEncryptFullchain, ConfigIds.LetsEncryptPrivateKey],
                dataFreshness,
                user,
                triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(NginxCertificateViewModel certificateConfig, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // The TLS certificate settings map to the single TlsSettingsV1 id.
            config.CertificateConfig = certificateConfig;
            return await SaveAndDeployConfigIds(config, [ConfigIds.TlsSettingsV1], dataFreshness, user, triggeredFromPage);
        }


        public async Task<DateTime> SaveAndDeploy(CalendarSyncConfig calendarSync, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            // Validation happens before the database read, so invalid input throws
            // `ValidationException` without any I/O.
            Validator.ValidateObject(
                calendarSync,
                new ValidationContext(calendarSync),
                validateAllProperties: true);

            var config = await GetSavedConfigFromDb();
            config.CalendarSync = calendarSync;
            return await SaveAndDeployConfigIds(
                config,
                [ConfigIds.OnPremCalLookAheadAndBehind, ConfigIds.OnPremCalEditSubjectAndDescription],
                dataFreshness,
                user,
                triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(ControlServiceConfig controlService, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Only the control-service timeout id is written.
            config.ControlService = controlService;
            return await SaveAndDeployConfigIds(config, [ConfigIds.ControlServiceTimeout], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(CiscoVideoSystemsConfig ciscoVideoSystems, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // The feature-visibility check runs on the freshly loaded config and throws
            // `NotSupportedException` when on-prem features are hidden. Validation only runs after
            // this gate passes.
            if (!new ConfigV2FeatureVisibilityService(this).ShouldShowOnPremFeatures(config))
            {
                throw new NotSupportedException("Cisco Videosystems settings are only available on Suite deployments.");
            }

            Validator.ValidateObject(
                ciscoVideoSystems,
                new ValidationContext(ciscoVideoSystems),
                validateAllProperties: true);
            config.CiscoVideoSystems = ciscoVideoSystems;
            return await SaveAndDeployConfigIds(
                config,
                [ConfigIds.CiscoTMSServer, ConfigIds.CiscoTMSPhonebookID],
                dataFreshness,
                user,
                triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(DialInConfig dialIn, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            Validator.ValidateObject(
                dialIn,
                new ValidationContext(dialIn),
                validateAllProperties: true);

            // Validated first, then saved under the same dial-in id list that `_configIds`
            // includes.
            var config = await GetSavedConfigFromDb();
            config.DialIn = dialIn;
            return await SaveAndDeployConfigIds(config, DialInConfigIds, dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(ConferenceSettings conferenceSettings, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            Validator.ValidateObject(
                conferenceSettings,
                new ValidationContext(conferenceSettings),
                validateAllProperties: true);

            var config = await GetSavedConfigFromDb();
            config.ConferenceSettings = conferenceSettings;
            // Uses the shared conference id list, so every conference setting is rewritten
            // together.
            return await SaveAndDeployConfigIds(config, ConferenceSettingsConfigIds, dataFreshness, user, triggeredFromPage);
        }

        public Task<DateTime> SaveAndDeploy<T>(
            T configChunk,
            DateTime dataFreshness,
            string user = "",
            string triggeredFromPage = "")
        {
            // Dispatches on the runtime type. Each arm binds a concretely typed variable, so
            // overload resolution picks the matching non-generic overload rather than recursing.
            // Unlisted types, and a null chunk, reach the last arm. Its message names the static
            // `T`, so a call made as `SaveAndDeploy<object>(x)` reports `Object`.
            return configChunk switch
            {
                DialInConfig dialIn => SaveAndDeploy(dialIn, dataFreshness, user, triggeredFromPage),
                ConferenceSettings conferenceSettings => SaveAndDeploy(conferenceSettings, dataFreshness, user, triggeredFromPage),
                CiscoVideoSystemsConfig ciscoVideoSystems => SaveAndDeploy(ciscoVideoSystems, dataFreshness, user, triggeredFromPage),
                CalendarSyncConfig calendarSync => SaveAndDeploy(calendarSync, dataFreshness, user, triggeredFromPage),
                ControlServiceConfig controlService => SaveAndDeploy(controlService, dataFreshness, user, triggeredFromPage),
                List<GraphConnection> graphConnections => SaveAndDeploy(graphConnections, dataFreshness, user, triggeredFromPage),
                List<GoogleCalendarWithUserAccount> googleConnections => SaveAndDeploy(googleConnections, dataFreshness, user, triggeredFromPage),
                List<EwsConnection> ewsConnections => SaveAndDeploy(ewsConnections, dataFreshness, user, triggeredFromPage),
                List<CiscoMeetingServerConnection> cisco => SaveAndDeploy(cisco, dataFreshness, user, triggeredFromPage),
                List<VmrPoolViewModel> pools => SaveAndDeploy(pools, dataFreshness, user, triggeredFromPage),
                List<EmailTemplate> emailTemplates => SaveAndDeploy(emailTemplates, dataFreshness, user, triggeredFromPage),
                JoinByIdConfig joinById => SaveAndDeploy(joinById, dataFreshness, user, triggeredFromPage),
                WebexManifestConnection webexManifestConnection => SaveAndDeploy(webexManifestConnection, dataFreshness, user, triggeredFromPage),
                GatewayCloudConnection gatewayCloudConnection => SaveAndDeploy(gatewayCloudConnection, dataFreshness, user, triggeredFromPage),
                List<VideoSystemVM> videoSystems => SaveAndDeploy(videoSystems, dataFreshness, user, triggeredFromPage),
                OneButtonToPushConfig oneButtonToPushConfig => SaveAndDeploy(oneButtonToPushConfig, dataFreshness, user, triggeredFromPage),
                NetworkProxyConfig networkProxyConfig => SaveAndDeploy(networkProxyConfig, dataFreshness, user, triggeredFromPage),
                TeamsCertificateConfig teamsRootCertificate => SaveAndDeploy(teamsRootCertificate, dataFreshness, user, triggeredFromPage),
                NginxCertificateViewModel nginxCertificate => SaveAndDeploy(nginxCertificate, dataFreshness, user, triggeredFromPage),
                _ => throw new NotSupportedException($"SaveAndDeploy does not support type {typeof(T).Name}")
            };
        }
        
        public async Task<DateTime> SaveAndDeploy(WebexManifestConnection webexIntegration, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Replaces the Webex integration and rewrites the ConnectionsV2 row.
            config.WebexIntegration = webexIntegration;
            return await SaveAndDeployConfigIds(config, [ConfigIds.ConnectionsV2], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(GatewayCloudConnection gatewayCloudConnection, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // Replaces the gateway connection and rewrites the ConnectionsV2 row.
            config.GatewayCloudConnection = gatewayCloudConnection;
            return await SaveAndDeployConfigIds(config, [ConfigIds.ConnectionsV2], dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(List<VideoSystemVM> videoSystems, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            // Opens a connection and transaction here and passes them straight to the transaction
            // overload of `SaveAndDeployConfigIds`. The reload below goes through `_dbHandler`
            // without this transaction.
            using var db = _dbConnectionFactory.GetDbConnection();
            db.Open(); 
            using var transaction = db.BeginTransaction();
            {
                var config = await GetSavedConfigFromDb(); 
                config.VideoSystems = videoSystems;
                // Includes Devices, so `SaveDraft` keeps the rooms produced by conversion rather
                // than restoring the stored rooms.
                return await SaveAndDeployConfigIds(config,
                    [ConfigIds.RoomsV8, ConfigIds.Devices],
                    dataFreshness,
                    transaction,
                    user,
                    triggeredFromPage);
            }
        }

        public async Task<DateTime> SaveAndDeploy(OneButtonToPushConfig oneButtonToPushConfig, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            var config = await GetSavedConfigFromDb();
            // The five one-button-to-push ids are written together from one config object.
            config.OneButtonToPushConfig = oneButtonToPushConfig;
            return await SaveAndDeployConfigIds(config,
                [
                    ConfigIds.OneButtonToPushEnabled,
                    ConfigIds.ShortCodeDomain,
                    ConfigIds.OneButtonToPushRegexp,
                    ConfigIds.OneButtonToPushConfiguration,
                    ConfigIds.OneButtonToPushMessagesMap
                ],
                dataFreshness, user, triggeredFromPage);
        }

        public async Task<DateTime> SaveAndDeploy(NetworkProxyConfig networkProxyConfig, DateTime dataFreshness, string user = "", string triggeredFromPage = "")
        {
            // Validated before loading; the proxy settings map to the ten ids below.
            Validator.ValidateObject(
                networkProxyConfig,
                new ValidationContext(networkProxyConfig),
                validateAllProperties: true);

            var config = await GetSavedConfigFromDb();
            config.NetworkProxy = networkProxyConfig;
            return await SaveAndDeployConfigIds(config,
                [
                    ConfigIds.ProxyEnabled,
                    ConfigIds.ProxyIgnoreHosts,
                    ConfigIds.ProxyHost,
                    ConfigIds.ProxyPort,
                    ConfigIds.ProxyTestURL,
                    ConfigIds.ProxyUsername,
                    ConfigIds.ProxyPassword,
                    ConfigIds.ProxyAdditionalHosts,
                    ConfigIds.ProxyAdditionalHostsRoot,
                    ConfigIds.AnonUrlsToSkip,
                ],
                dataFreshness, user, triggeredFromPage);
        }

        /// <summary>
        /// Writes every known id, using the config's own freshness as the expected value. The new
        /// freshness is stored back on the object, so saving the same instance again passes the
        /// check.
        /// </summary>
        public async Task SaveAndDeploy(FullConfig config, string user = "", string triggeredFromPage = "")
        {
            // If the API is called to save this config, all the Ids in _configIds are saved and
            // validated against the config's own dataFreshness value
            config.DataFreshness = await SaveAndDeployConfigIds(config, _configIds, config.DataFreshness, user, triggeredFromPage);
        }

        public async Task ResetConfig()
        {
            // After the handler resets the stored rows, the reloaded config is saved in full. It
            // carries the freshness just read, so the check matches. Its empty user and page fall
            // back to the signed-in user and current page.
            await _dbHandler.ResetConfig();
            var config = await GetSavedConfig();
            await SaveAndDeploy(config);
            _logger.JalviviaDebug("Config has been reset");
        }

        private async Task<DateTime> SaveAndDeployConfigIds(FullConfig config, List<ConfigIds> configIdsToSave, DateTime dataFreshness, string user, string triggeredFromPage)
        {
            // `Except` also removes duplicates. The message lists each unknown id once, and
            // nothing is opened before this check throws.
            var unknownConfigIds = configIdsToSave.Except(_configIds);
            if (unknownConfigIds.Any()) 
            { 
                throw new Exception("Trying to save config id not in known list: "
                    + string.Join(", ", configIdsToSave.Except(_configIds)));
            }

            // This overload owns the connection and transaction for the whole save. Disposal at
            // the end of the method follows the commit inside the call below.
            using var db = _dbConnectionFactory.GetDbConnection();
            db.Open();
            using var transaction = db.BeginTransaction();
            var maxFreshness = await SaveAndDeployConfigIds(config, configIdsToSave, dataFreshness, transaction, user, triggeredFromPage);
            return maxFreshness;
        }

        private async Task<DateTime> SaveAndDeployConfigIds(FullConfig config, List<ConfigIds> configIdsToSave, DateTime dataFreshness, IDbTransaction transaction, string user, string triggeredFromPage)
        {
            // With no user given, the first non-blank value is taken in this order:
            // preferred_username claim, identity name, name-identifier claim, sub claim. If all
            // are blank, the user is an empty string.
            if (string.IsNullOrWhiteSpace(user))
            {
                var authState = await _authenticationStateProvider.GetAuthenticationStateAsync();
                var authenticatedUser = authState.User;
                user = new[]
                    {
                        authenticatedUser.FindFirst("preferred_username")?.Value,
                        authenticatedUser.Identity?.Name,
                        authenticatedUser.FindFirst(ClaimTypes.NameIdentifier)?.Value,
                        authenticatedUser.FindFirst("sub")?.Value
                    }
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? "";
            }

            if (string.IsNullOrEmpty(triggeredFromPage))
            {
                triggeredFromPage = new Uri(_navigationManager.Uri).AbsolutePath;
            }

            // The draft write and the deployment share one transaction. If either throws, the
            // commit below is not reached and no notification is sent.
            var updatedRows = await SaveDraft(config, configIdsToSave, dataFreshness, transaction);
            await DeployConfig(config, transaction, user, triggeredFromPage);
            // Null-conditional, so a null transaction skips the commit instead of throwing.
            transaction?.Commit();
            
            // Trigger event that config was deployed (notifies other services to refresh)
            _configNotificationService.TriggerOnConfigDeployed(config.DeepClone());
            
            // Returns the newest freshness among the updated rows, with a row whose freshness is
            // null falling back to the caller's value. With no updated rows, `DefaultIfEmpty`
            // yields one null and the result is the caller's `dataFreshness`. For rows at 10:00
            // and 10:05 the result is 10:05.
            return updatedRows.DefaultIfEmpty().Max(row => row?.DataFreshness ?? dataFreshness);
        }

        /// <summary>
        /// V1 configurations need to be updated from V2, the new configurations saved and 
        /// the updated database rows returned
        /// if any of the configurations in the dbset were updated this will thrown an exceptions
        /// </summary>
        /// <param name="config"></param>
        /// <param name="configIdsToSave"></param>
        /// <param name="dataFreshness"></param>
        /// <returns></returns>
        /// <exception cref="OutdatedException"></exception>
        private async Task<List<DbConfig>> SaveDraft(FullConfig config, List<ConfigIds> configIdsToSave, DateTime dataFreshness, IDbTransaction transaction)
        {
            //start by getting the connection and room configs from the DB
            var v1Configs = await _dbHandler.GetConfigsBulk(
                 [
                    ConfigIds.ConnectionsV2,
                    ConfigIds.RoomsV8
                ],
                 DbHandler.ConfigurationsSetType.Default);

            // The stored rooms row is cloned before conversion, so its original JSON is still
            // available after `RefreshV1FromV2` updates the rows.
            var currentRooms = v1Configs.FirstOrDefault(c => c.ConfigId == (int)ConfigIds.RoomsV8)?.DeepClone();
            // Conversion runs over the two rows just read, so only ConnectionsV2 and RoomsV8 can
            // come back from this list.
            _converterToV1.RefreshV1FromV2(config, v1Configs);

            // Applies only when video systems are saved without devices, as the pool overload
            // does. In that case the stored rooms win over the converted ones, and only pool ids
            // that are no longer in `config.VmrPools` are cleared. Null JSON deserialises to an
            // empty list.
            if (currentRooms?.HasValue == true
                && configIdsToSave.Contains(ConfigIds.VideoSystems)
                && !configIdsToSave.Contains(ConfigIds.Devices))
            {
                // Keep the stored rooms and only clear their references to deleted pools.
                var rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(currentRooms.Value) ?? [];
                VmrPoolHelper.ClearDeletedPoolReferences(rooms, config.VmrPools);
                // `Single` relies on exactly one RoomsV8 row. One is present here because the
                // clone above was non-null.
                v1Configs.Single(c => c.ConfigId == (int)ConfigIds.RoomsV8).Value = JsonConvert.SerializeObject(rooms);
            }

            //Only save the v1 configs for the requested ids
            var v1ConfigRowsToSave = v1Configs.Where(x => configIdsToSave.Contains((ConfigIds)x.ConfigId)).ToList();
            // Every written row is stamped with the freshness the caller loaded.
            // `GetConfigsNotUpdated` then reports rows the update did not apply to, and any such
            // row throws `OutdatedException`.
            foreach (var row in v1ConfigRowsToSave)
            {
                row.DataFreshness = dataFreshness;
            }
            // Rows are written through the caller's transaction. The returned rows supply the
            // freshness that `SaveAndDeployConfigIds` reports.
            var updatedDbRows = await _dbHandler.UpdateConfigs(v1ConfigRowsToSave, transaction);

            //Make sure that we've updated the configs that are configured for the set
            var configsNotUpdated = await _dbHandler.GetConfigsNotUpdated(v1ConfigRowsToSave, transaction);
            if (configsNotUpdated.Any())
            {
                throw new OutdatedException();
            }

            return updatedDbRows;
        }

        /// <summary>
        /// Deployment runs inside the same transaction as the draft. Failures are logged with their
        /// message and rethrown, so the caller's commit is skipped.
        /// </summary>
        private async Task DeployConfig(FullConfig config, IDbTransaction transaction, string user = "", string triggeredFromPage = "")
        {
            try
            {
                var v1Configurations = new List<DbConfig>();
                _converterToV1.RefreshV1FromV2(config, v1Configurations);

                _logger.JalviviaDebug("Deploying full config");
                // Deploys under a fixed set name, recording the resolved user and page.
                await _dbHandler.DeployConfiguration("Config V2 configuration set", user, triggeredFromPage, transaction);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Failed with '{ErrorMessage}' when trying to deploy configuration set. Your settings are not applied to the system", ex.Message);
                throw;
            }
        }
    }
}
