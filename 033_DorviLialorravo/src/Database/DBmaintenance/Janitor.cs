/*
 * Runs periodic database cleanup as a hosted service: a timer set up in StartAsync calls Tick,
 * which hands a retention period in minutes and a shared cancellation token to
 * DBoperations.JanitorClean. IsRunning makes a tick return at once while an earlier round is still
 * running, and StopAsync disposes the timer and cancels the token.
 */
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Helpers;

namespace DorviLia.lorravo.Database.DBmaintenance;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class Janitor(IConfig<Config> config, DBoperations dBoperations, ILogger<Janitor> logger) : IHostedService
{
    private Timer? timer;
    private readonly ILogger<Janitor> _logger = logger;
    private Config Config = (Config)config;
    private DBoperations DBoperations = dBoperations;

    public static TimeSpan JanitorCallTimeout = TimeSpan.FromMinutes(45);
    public const int DefaultKeepReadyDataIntervalInDays = 1;
    private bool IsRunning = false;
    private String? CurrentSoftwareVersion;
    private TimeSpan RefreshInterval = TimeSpan.FromMinutes(720); /// 60x12=720 min = 12 hours
    private CancellationTokenSource CancellationTokenSource = new();

    private void checkJanitorTimeOutIsBelowRefresh()
    {
        // With the defaults, 720 minutes exceeds 45, so the timeout becomes 719 minutes.
        if (RefreshInterval > JanitorCallTimeout)
        {
            JanitorCallTimeout = RefreshInterval - TimeSpan.FromMinutes(1);
        }
    }

    private void CheckJanitorRefreshIntervalOverride()
    {
        // Zero means no override; otherwise the value is taken as minutes, so 60 gives a one-hour
        // interval.
        if (this.Config?.JanitorIntervalOverride != 0)
        {
            RefreshInterval = TimeSpan.FromMinutes(this.Config.JanitorIntervalOverride);
            _logger.JalviviaInformation($"Janitorinterval is overriden using advanced key: {AdvancedConfigNameHelper.EventCollector.JanitorInterval}. Value: {RefreshInterval}");
        }
    }

    private async Task Tick()
    {
        if (!this.Config!.Hosting!.ReceiverManagement!.RunDBcleaning || IsRunning)
        {
            return;
        }
        IsRunning = true;
        try
        {
            var howLongToKeepReadyData = this.Config.Hosting.ReceiverManagement.HowLongToKeepReadyDataInMinutes;
            // Zero falls back to one day: 1 × 24 × 60 = 1440 minutes.
            var HowLongToKeepReadyDataInMinutes = howLongToKeepReadyData == 0 ? (DefaultKeepReadyDataIntervalInDays * 24 * 60) : howLongToKeepReadyData;
            _logger.JalviviaInformation($"Randy janitor. Starting new round. {RefreshInterval}");
            CheckJanitorRefreshIntervalOverride();
            checkJanitorTimeOutIsBelowRefresh();
            await DBoperations.JanitorClean(
                HowLongToKeepReadyDataInMinutes,
                CancellationTokenSource.Token);
        }
        finally
        {
            // Cleared in finally so a failing clean does not block every later tick.
            IsRunning = false;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        CurrentSoftwareVersion = Helpers.Helpers.GetApplianceVersion(_logger);
        // The first round runs after JanitorCallTimeout (45 minutes by default), then every
        // RefreshInterval (12 hours); values changed later in Tick do not alter this timer.
        timer = new Timer(async (state) => await Tick(), null, JanitorCallTimeout, RefreshInterval);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.JalviviaInformation("DB cleaning service stopped");
        timer?.Dispose();
        // Cancels the clean call in progress, if any, through the token passed to it.
        CancellationTokenSource.Cancel();
        return Task.CompletedTask;
    }
}
