/*
 * Drives LicenseDownloader.ExecuteLicenseCheck: once at start, again whenever a license-related
 * config id changes, and otherwise 24 hours after the last attempt began. StartAsync registers
 * this object as a config change handler and requests a check before base.StartAsync launches the
 * loop. The loop and the change handler share a request flag and a last-attempt time, both guarded
 * by _stateLock. A semaphore wakes the waiting loop early.
 */
using Microsoft.Extensions.Hosting;

using DorviLia.Appliance.Core.Library;

using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.DonmordgudNano;

public class LicenseDownloaderService : BackgroundService, IConfigChangeHandler

{

    /// <summary>
    /// Measured from when the previous attempt started, because RunLicenseCheck records the time
    /// before calling the downloader.
    /// </summary>
    private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// A change to any of these ids triggers an immediate check; other ids are ignored.
    /// </summary>
    private static readonly HashSet<ConfigIds> LicenseRelevantConfigIds =

    [

        ConfigIds.InternalId,

        ConfigIds.LicenseServerAddress,

        ConfigIds.LicenseAddOnAddress,

        ConfigIds.LicenseOnPremServerAddress,

        ConfigIds.LicenseDevLicenseAddress,

        ConfigIds.HttpServerPort_LicenseShowServer,

        ConfigIds.LicenseKey,

    ];



    /// <summary>
    /// Starts at 0 with a maximum of 1, so any number of requests made while the loop is busy
    /// collapse into one pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal = new(0, 1);

    private readonly Lock _stateLock = new();

    private readonly LicenseDownloader _licenseDownloader;

    private readonly IConfigReader _configReader;

    private readonly TimeProvider _timeProvider;

    private bool _immediateCheckRequested;

    /// <summary>
    /// Null means no check has run yet, which makes GetDelayUntilNextCheck return zero.
    /// </summary>
    private DateTimeOffset? _lastLicenseCheckAttemptUtc;



    public LicenseDownloaderService(

        LicenseDownloader licenseDownloader,

        IConfigReader configReader,

        TimeProvider timeProvider)

    {

        _licenseDownloader = licenseDownloader;

        _configReader = configReader;

        _timeProvider = timeProvider;

    }



    public override async Task StartAsync(CancellationToken cancellationToken)

    {

        _configReader.AddChangeHandler(this);

        _configReader.Start();

        RequestImmediateCheck();

        await base.StartAsync(cancellationToken);

    }



    public override async Task StopAsync(CancellationToken cancellationToken)

    {

        _configReader.RemoveChangeHandler(this);

        _configReader.Stop();

        await base.StopAsync(cancellationToken);

    }



    /// <summary>
    /// The loop ends quietly only on cancellation by stoppingToken. An exception thrown from the
    /// license check leaves the method.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)

    {

        try

        {

            while (!stoppingToken.IsCancellationRequested)

            {

                TimeSpan delay = GetDelayUntilNextCheck();

                if (delay == TimeSpan.Zero)

                {

                    RunLicenseCheck();

                    // The delay is recomputed. It is about 24 hours unless a new request arrived
                    // while the check ran.
                    continue;

                }



                await WaitForNextTriggerAsync(delay, stoppingToken);

            }

        }

        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)

        {

        }

    }



    /// <summary>
    /// Always returns true. A null or empty id list requests nothing, and at most one request is
    /// made however many relevant ids changed.
    /// </summary>
    public bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)

    {

        if (changedIds == null || changedIds.Count == 0)

        {

            return true;

        }



        foreach (ConfigIds changedId in changedIds)

        {

            if (LicenseRelevantConfigIds.Contains(changedId))

            {

                RequestImmediateCheck();

                break;

            }

        }



        return true;

    }



    private void RunLicenseCheck()

    {

        using (_stateLock.EnterScope())

        {

            // The flag is cleared before the check runs, so a request that arrives during the
            // check stays set and causes another check.
            _immediateCheckRequested = false;

            _lastLicenseCheckAttemptUtc = _timeProvider.GetUtcNow();

        }



        _licenseDownloader.ExecuteLicenseCheck();

    }



    private TimeSpan GetDelayUntilNextCheck()

    {

        using Lock.Scope scope = _stateLock.EnterScope();

        if (_immediateCheckRequested || _lastLicenseCheckAttemptUtc == null)

        {

            return TimeSpan.Zero;

        }



        // Example: last attempt at 10:00 and now 15:00 gives a next check at 10:00 the next day, a
        // delay of 19 hours.
        DateTimeOffset nextCheckUtc = _lastLicenseCheckAttemptUtc.Value.Add(LicenseCheckInterval);

        DateTimeOffset nowUtc = _timeProvider.GetUtcNow();

        if (nextCheckUtc <= nowUtc)

        {

            return TimeSpan.Zero;

        }



        return nextCheckUtc - nowUtc;

    }



    private void RequestImmediateCheck()

    {

        using (_stateLock.EnterScope())

        {

            _immediateCheckRequested = true;

        }



        try

        {

            // A second Release while the count is already 1 throws SemaphoreFullException. It is
            // ignored because one pending wake-up is enough.
            _wakeSignal.Release();

        }

        catch (SemaphoreFullException)

        {

        }

    }



    /// <summary>
    /// Both waits share a linked source, so whichever task loses is cancelled after WhenAny. A lost
    /// WaitAsync therefore takes no count from the semaphore.
    /// </summary>
    private async Task WaitForNextTriggerAsync(TimeSpan delay, CancellationToken stoppingToken)

    {

        using CancellationTokenSource delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

        Task delayTask = Task.Delay(delay, _timeProvider, delayCancellation.Token);

        Task wakeTask = _wakeSignal.WaitAsync(delayCancellation.Token);

        Task wakeupTask = await Task.WhenAny(delayTask, wakeTask);

        delayCancellation.Cancel();



        // If stoppingToken fired, the winning task is cancelled and this throws
        // OperationCanceledException, which ExecuteAsync catches.
        await wakeupTask;

    }

}
