/*
 * Builds the service's runtime configuration and starts the web host from it. FetchConfig puts a
 * single row built in memory from fixed values into RawConfig under "mainConfigRaw", and
 * ApplyConfig maps that row onto Config, attaches the bootstrap data and hands the result to
 * WebHostStarter. StartAsync runs one fetch-then-apply pass. SubscribeToConfigDBevents can LISTEN
 * on the Postgres channel "config_published" and repeat the pass for each notification until Cts
 * is cancelled. StopAsync stops the web host before cancelling Cts.
 */
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ServiceProviderAPI.Hosting;
using DorviLia.FC.ServiceProviderAPI.Models;
using System.Collections.Concurrent;
using DorviLia.FC.ServiceProviderAPI.Helpers;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;

namespace DorviLia.FC.ServiceProviderAPI.ConfigManagement
{
    public class ConfigSupplier : IHostedService, IDisposable
    {
        private readonly ILogger<ConfigSupplier> _logger;
        /// <summary>
        /// Copied onto Config on every ApplyConfig, so each applied Config carries the bootstrap
        /// data this instance was built with.
        /// </summary>
        BootstrapPersistentData BootstrapConfig;
        public CancellationTokenSource GenHostCancelTokenSource;
        readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Only the "mainConfigRaw" key is read or written; the constructor seeds it so the key
        /// exists before the first fetch.
        /// </summary>
        ConcurrentDictionary<string, List<ConfigDBrow>> RawConfig = new ConcurrentDictionary<string, List<ConfigDBrow>>();
        /// <summary>
        /// Cancelled by StopAsync; its token ends the notification wait loop in
        /// SubscribeToConfigDBevents.
        /// </summary>
        CancellationTokenSource Cts = new CancellationTokenSource();
        WebHostStarter _webHostStarter;
        readonly IDbConnectionFactory DBconnectionFactory;
        /// <summary>
        /// Reset to null by StartAsync, then created lazily by ApplyConfig and reused by later
        /// applies, so mapped values persist between passes.
        /// </summary>
        Models.Config Config;
        public ConfigSupplier(
            ILogger<ConfigSupplier> logger,
            HostTokenManagerService hostTokenManagerService,
            WebHostStarter webHostStarter,
            IDbConnectionFactory dbConnectionFactory,
            BootstrapPersistentData bootstrap)
        {
            GenHostCancelTokenSource = hostTokenManagerService.GetGenericHostCancelTokenSource();
            _logger = logger;
            _webHostStarter = webHostStarter;
            DBconnectionFactory = dbConnectionFactory;
            BootstrapConfig = bootstrap;
            // After this seed, the TryAdd in FetchConfig always fails and the indexer replaces the
            // list instead.
            RawConfig.TryAdd("mainConfigRaw", new List<ConfigDBrow>());
        }

        /// <summary>
        /// Fetch must come before apply; otherwise ApplyConfig maps the empty seeded list and
        /// HostBindTo stays unset.
        /// </summary>
        private async Task RunThreadLoop()
        {
            FetchConfig();
            await ApplyConfig();
        }

        private async Task HandleWebHost()
        {
            // ConfigIsValid returns true for any input, so this branch is never taken as the code
            // stands.
            bool configOk = Helpers.Helpers.ConfigIsValid(Config);

            if (!configOk)
            {
                _logger.JalviviaError("Config is not valid, skipping Web host start!");
                return;
            }

            await _webHostStarter.HandleWebHost(Config);
            return;
        }

        public void FetchConfig()
        {
            const int confid = 1234;
            // Must equal the id MapCofigResult checks, or this row's Value never reaches
            // HostBindTo.
            const int configid = 123123;
            const string label = "Label?";
            const string type = "Type?";
            const int configsetid = 123;

            var lastModUpdated = DateTime.UtcNow;
            // Becomes Config.HostBindTo through MapCofigResult.
            var hostBind = "http://localhost:6007";

            var c1 = new ConfigDBrow()
            {
                Configsectionid = confid,
                Configid = configid,
                Label = label,
                Type = type,
                Configurationsetid = configsetid,
                Lastupdated = lastModUpdated,
                Value = hostBind
            };

            var dummyResultSet = new List<ConfigDBrow>();
            dummyResultSet.Add(c1);

            // The list is swapped out whole rather than edited, so a reader already holding the
            // previous list does not see it change.
            if (!RawConfig.TryAdd("mainConfigRaw", dummyResultSet))
            {
                RawConfig["mainConfigRaw"] = dummyResultSet;
            }
        }


        public async Task ApplyConfig()
        {
            Config = Config ?? new Models.Config();

            // dbRows is null only if the key is missing; the constructor seed prevents that unless
            // the key is removed.
            RawConfig.TryGetValue("mainConfigRaw", out var dbRows);

            if (dbRows is null)
            {
                return;
            }

            Config.BootstrapPersistentData = BootstrapConfig;
            MapCofigResult(Config, dbRows);
            await HandleWebHost();
        }

        /// <summary>
        /// Walks every row and ignores ids it does not know; if two rows carry 123123, the later
        /// one wins.
        /// </summary>
        private void MapCofigResult(Models.Config config, List<ConfigDBrow> data)
        {
            foreach (var row in data)
            {
                var configid = row.Configid;

                if (configid == 123123)
                {
                    config.HostBindTo = row.Value;
                }
            }
        }

        /// <summary>
        /// Any failure other than cancellation is logged and ends the subscription without
        /// retrying. A cancellation exception is not caught and goes to whoever awaits this task.
        /// </summary>
        private async Task SubscribeToConfigDBevents()
        {
            try
            {
                using (var Connection = (NpgsqlConnection)DBconnectionFactory.GetDbConnection())
                {
                    await Connection.OpenAsync();
                    // The handler is attached before LISTEN is sent, so the first notification
                    // cannot arrive without a handler. The handler runs as an async event
                    // callback, so its errors escape this try block.
                    Connection.Notification += async (o, e) =>
                    {
                        await ConfigNotificationsEventHandler(e);
                    };

                    using (NpgsqlCommand command = new NpgsqlCommand("LISTEN config_published;", Connection))
                    {
                        command.ExecuteNonQuery();
                    }

                    while (!Cts.Token.IsCancellationRequested)
                    {
                        // WaitAsync returns after notifications are dispatched; the loop then
                        // rechecks the token and waits again.
                        await Connection.WaitAsync(Cts.Token);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.JalviviaError($"Could not subscribe to Postgres events {ex}");
            }
        }

        /// <summary>
        /// The payload is only logged; every notification triggers the same full fetch and apply.
        /// </summary>
        private async Task ConfigNotificationsEventHandler(NpgsqlNotificationEventArgs e)
        {
            _logger.JalviviaInformation("Received notification: " + e.Payload);
            FetchConfig();
            await ApplyConfig();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.JalviviaInformation("Starting FC Service provider API config supplier!");
            // Clearing Config means a restart builds a new Config object instead of reusing values
            // from a previous run.
            Config = null;
            await RunThreadLoop();
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.JalviviaInformation("Stopping FC Service provider API config supplier!");
            // The web host is stopped before the listener is cancelled.
            await _webHostStarter.StopWebHost();
            Cts.Cancel();
        }

        public void Dispose()
        {
        }
    }
}
