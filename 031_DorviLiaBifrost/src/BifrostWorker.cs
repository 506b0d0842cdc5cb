/*
 * Hosted background service that brings up the view sync adapter and then supervises it against
 * the license. It optionally waits for a DatabaseJanitor's first script pass, starts the adapter
 * and its config reader, and applies the unbook-status refresh rate. It then polls each second
 * until the views are valid and creates the suite API views. Finally it loops each second,
 * checking the license on a 30-second limiter and suspending or restarting the adapter to match.
 * The loops end when the adapter reports IsTerminated or the host requests a stop, and cleanup
 * always terminates the janitor and disposes the adapter.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.BLHelpers;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Bifrost.SkynetDataAdapter;
using DorviLia.Bifrost.ViewManager;
using DorviLia.Core.Library.Log.ModernLog;
namespace DorviLia.Bifrost;

public class BifrostWorker : BackgroundService
{
    private readonly ILogger<BifrostWorker> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILicenseReader _licenseReader;
    private readonly SQLViewAdapter _internalViewSyncAdapter;
    private readonly SQLMatViewRuntimeObjects _sqlViewRuntimeObjects;
    private readonly PostgresAPI _postgresApi;

    public BifrostWorker(
        ILogger<BifrostWorker> logger,
        ILoggerFactory loggerFactory,        
        ILicenseReader licenseReader,
        SQLViewAdapter internalViewSyncAdapter,
        SQLMatViewRuntimeObjects sqlViewRuntimeObjects,
        PostgresAPI postgresApi)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;        
        _licenseReader = licenseReader;
        _internalViewSyncAdapter = internalViewSyncAdapter;
        _sqlViewRuntimeObjects = sqlViewRuntimeObjects;
        _postgresApi = postgresApi;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stays null when the scripts folder is absent; the finally block's null-conditional call
        // relies on that.
        DatabaseJanitor? sqlJanitor = null;
        try
        {
            // only setup janitor when needed, that is when file /usr/local/share/dorvilia_sqlscripts exists
            if (File.Exists("/usr/local/share/dorvilia_sqlscripts"))
            {
                // The third argument is startSuspended, passed as false; the last is the folder
                // the .sql scripts are read from.
                sqlJanitor = new DatabaseJanitor(_loggerFactory, Helper.GetOsType(), false, "/usr/local/share/dorvilia_sqlscripts");
            }

            if (sqlJanitor is not null)
            {
                // IsInStartup only clears after a janitor pass that found a live database
                // connection, so startup blocks here until then or until shutdown.
                await WaitForJanitorStartupAsync(sqlJanitor, stoppingToken);
            }

            // GetUnbookStatusRefreshRate reads the adapter's ConfigReader.LastReadConfig, so the
            // config reader is started before the rate is looked up.
            _internalViewSyncAdapter.StartConfigReader();
            _internalViewSyncAdapter.Start();

            var refreshRate = GetUnbookStatusRefreshRate(_internalViewSyncAdapter);

            // override refresh rate with key from config if any
            _internalViewSyncAdapter.OverrideRefreshRate(SQLMatViewStaticRuntimeObjects.UnbookStatus, refreshRate);


            // Polls once a second. A stop request during Task.Delay throws
            // OperationCanceledException, which the filtered catch below treats as a normal
            // shutdown.
            while (!_internalViewSyncAdapter.IsViewsValid &&
                   !_internalViewSyncAdapter.IsTerminated &&
                   !stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }

            // Reached once the loop above ends without throwing, which includes the case where the
            // adapter terminated before its views became valid.
            _postgresApi.CreatSuiteApiViews();


            _logger.JalviviaInformation("Startup Process is done");

            // The loop below polls this every second and calls HandleLicenseState only when IsDue
            // reports true.
            var licenseCheckerInterval =
                new TimebasedLimiter(TimeSpan.FromSeconds(30));

            while (!_internalViewSyncAdapter.IsTerminated &&
                   !stoppingToken.IsCancellationRequested)
            {
                if (licenseCheckerInterval.IsDue())
                {
                    HandleLicenseState();
                }
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            // Logged and rethrown so the host sees the worker fail instead of a silent stop.
            _logger.JalviviaError(ex, "Fatal crash in BifrostWorker");
            throw;
        }
        finally
        {
          
            // Runs on every exit path, including cancellation and crashes; the janitor is
            // terminated before the adapter it ran alongside is disposed.
            sqlJanitor?.Terminate();
            _internalViewSyncAdapter.Dispose();
           
        }
    }

    /// <summary>
    /// Async counterpart of DatabaseJanitor.WaitForStartup with the same 55 ms poll; cancellation
    /// surfaces as an exception from Task.Delay.
    /// </summary>
    private async Task WaitForJanitorStartupAsync(DatabaseJanitor sqlJanitor, CancellationToken stoppingToken)
    {
        while (sqlJanitor.IsInStartup && !stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(55), stoppingToken);
        }
    }

    /// <summary>
    /// A failed license read is logged and leaves the adapter as it is until the next due check. A
    /// valid license restarts a suspended adapter, and an invalid one suspends a running adapter. A
    /// terminated adapter is never touched, and a call where the adapter already matches the
    /// license does nothing.
    /// </summary>
    private void HandleLicenseState()
    {
        DorviLia.DalroTra.Models.DorviLiaLicense license;

        try
        {
            license = _licenseReader.GetCurrentLicense();
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, "Failed to get license");
            return;
        }

        var isValid = _licenseReader.IsValid(license);

        if (isValid)
        {
            if (!_internalViewSyncAdapter.IsTerminated &&
                _internalViewSyncAdapter.IsSuspended)
            {
                _logger.JalviviaInformation(
                    "Enabling INSIGHT data due to valid license");

                _internalViewSyncAdapter.Start();
            }
        }
        else
        {
            if (!_internalViewSyncAdapter.IsTerminated &&
                !_internalViewSyncAdapter.IsSuspended)
            {
                _logger.JalviviaInformation(
                    "Disabling INSIGHT data due to invalid license");

                _internalViewSyncAdapter.Suspend();
            }
        }
    }

    /// <summary>
    /// Defaults to 30. If config was read and "control.unbookstatusrefresh" has a non-empty Name,
    /// that text is parsed: "45" gives 45. Text such as "abc" fails int.TryParse, which sets the
    /// out value to 0, so 0 is returned. A read config without the key, or any exception, yields
    /// 30.
    /// </summary>
    private int GetUnbookStatusRefreshRate(SQLViewAdapter viewAdapter)
    {
        int refreshRate = 30;
        ChangedConfigurationSet? lastReadConfig = viewAdapter.ConfigReader?.LastReadConfig;
        try
        {
            if (lastReadConfig != null)
            {
                string? refreshRateStr = lastReadConfig.GetSingleAdvancedconfigvalue("control.unbookstatusrefresh")?.Name;
                if (!string.IsNullOrEmpty(refreshRateStr))
                {
                    _logger.JalviviaInformation("mv_unbookstatus RefreshRate " + refreshRateStr);
                    int.TryParse(refreshRateStr, out refreshRate);
                    return refreshRate;
                }
            }
            else
            {
                _logger.JalviviaInformation($"mv_unbookstatus RefreshRate not set,using default: {refreshRate}");
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, $"Error getting advanced key for refresh rate mv_unbookstatus. Will use default: {refreshRate} seconds");
        }

        return refreshRate;
    }
}
