/*
 * Hosted service that, on start, builds the host configuration and hands it to WebHostStarter.
 * FetchConfig stores rows under the key "mainConfigRaw" in RawConfig, and it produces one fixed
 * row with Configid 123123. ApplyConfig creates Config if needed, attaches the bootstrap data,
 * maps rows onto it and calls WebHostStarter.HandleWebHost. Fetch must run before apply, as
 * RunThreadLoop does; StopAsync stops the web host and then cancels Cts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ProvisioningAPI.Hosting;
using DorviLia.FC.ProvisioningAPI.Models;
using System.Collections.Concurrent;

namespace DorviLia.FC.ProvisioningAPI.ConfigManagement;

public class ConfigSupplier : IHostedService, IDisposable
{
    private readonly ILogger<ConfigSupplier> _logger;
    private BootstrapPersistentData BootstrapConfig;
    public CancellationTokenSource GenHostCancelTokenSource;
    private readonly WebHostStarter _webHostStarter;
    private readonly IDbConnectionFactory DBconnectionFactory;
    private Models.Config Config;
    private readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);
    private ConcurrentDictionary<string, List<ConfigDBrow>> RawConfig = new();
    CancellationTokenSource Cts = new();

    public ConfigSupplier(ILogger<ConfigSupplier> logger, HostTokenManagerService hostTokenManagerService, WebHostStarter webHostStarter, IDbConnectionFactory dbConnectionFactory, BootstrapPersistentData bootstrap)
    {
        GenHostCancelTokenSource = hostTokenManagerService.GetGenericHostCancelTokenSource();
        _webHostStarter = webHostStarter;
        DBconnectionFactory = dbConnectionFactory;
		BootstrapConfig = bootstrap;
		_logger = logger;
        // Seeding the key means ApplyConfig finds a list even before any fetch; an empty list maps
        // nothing but still reaches HandleWebHost.
        RawConfig.TryAdd("mainConfigRaw", new List<ConfigDBrow>());
    }
    private async Task RunThreadLoop()
    {
        FetchConfig();
        await ApplyConfig();
    }

    private async Task HandleWebHost()
    {
        await _webHostStarter.HandleWebHost(Config);

    }

    public void FetchConfig()
    {
        var testRow1 = new ConfigDBrow()
        {
            Configsectionid = 1234,
            Configid = 123123,
            Label = "Label?",
            Type = "Type?",
            Configurationsetid = 123,
            Lastupdated = DateTime.UtcNow,
            Value = "http://localhost:6006"
        };

        var result = new List<ConfigDBrow>();
        result.Add(testRow1);
		// The key is seeded in the constructor, so TryAdd fails and the indexer replaces the list.
		if (!RawConfig.TryAdd("mainConfigRaw", result))
        {
            RawConfig["mainConfigRaw"] = result;
		}
    }

    public async Task ApplyConfig()
    {
		// Reuses an existing Config, so values mapped earlier survive a later apply that lacks
		// their row.
		Config = Config ?? new Models.Config();
        RawConfig.TryGetValue("mainConfigRaw", out var mainConfigRaw);
        if (mainConfigRaw is null)
            return;
        
        Config.BootstrapPersistentData = BootstrapConfig;
		MapCofigResult(Config, mainConfigRaw);

        await HandleWebHost();
    }

    private void MapCofigResult(Models.Config config, List<ConfigDBrow> data)
    {
        foreach (var row in data)
        {
            var mappedKey = row.Configid;
            // Only Configid 123123 is mapped, onto HostBindTo; rows with other ids are ignored.
            switch (mappedKey)
            {
                case 123123:
                    config.HostBindTo = row.Value;
                    break;
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        
        // One fetch-and-apply pass; StartAsync completes only after the web host handling has been
        // awaited.
        await RunThreadLoop();
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.JalviviaInformation("Stopping FC Provisioning API config supplier!");
        await _webHostStarter.StopWebHost();
        Cts.Cancel();
    }

	public void Dispose()
	{
	}
}
