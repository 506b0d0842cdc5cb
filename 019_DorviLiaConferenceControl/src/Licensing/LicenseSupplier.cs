/*
 * Runs as a hosted service that re-reads the license on its own thread and publishes the result to
 * the shared LicenseChecker. StartAsync sets the run flag and starts the thread. Each pass reads
 * the license, judges it, then sleeps on an AutoResetEvent. StopAsync clears the flag and signals
 * the event, so a sleeping thread wakes at once, sees the flag and leaves the loop.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Models;
using System.Linq;

namespace DorviLia.ConferenceControl.Licensing
{
    public class LicenseSupplier : IHostedService
    {
        private readonly ILogger<LicenseSupplier> _logger;
        private LicenseChecker LicenseChecker;
        private readonly ILicenseReader licenseReader;
        private DorviLiaLicense CurrentLicense;

        private Thread LicensingWorker;

        // Thread status
        private bool PutThreadToWork = false;

        // this determines the delay for license checks when license is intact
        readonly TimeSpan RefreshIntervalWhenOk = TimeSpan.FromHours(12);

        // this determines the delay for license checks when license is missing
        readonly TimeSpan RefreshIntervalWhenMissing = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Starts unsignalled, so WaitOne sleeps for the full interval unless StopAsync sets it.
        /// </summary>
        private readonly AutoResetEvent autoResetEvent = new AutoResetEvent(false);

        public LicenseSupplier(LicenseChecker licenseChecker, ILicenseReader licenseReader, ILogger<LicenseSupplier> logger)
        {
            this.LicenseChecker = licenseChecker;
            this.licenseReader = licenseReader;
            _logger = logger;
        }

        private void GetLicense()
        {
            CurrentLicense = licenseReader.GetCurrentLicense();
        }

        private void ManageLicense()
        {
            // With no license, only the flag is cleared, and any license stored earlier stays in
            // the checker.
            if (CurrentLicense == null)
            {
                LicenseChecker.SetLicenseInvalid();
                _logger.JalviviaInformation("Current license is not valid, the application is running in Demo mode!");
                return;
            }

            else if (CurrentLicense != null)
            {
                // An expired license, or one without the SUITE option, is still stored so callers
                // can inspect it, but it is flagged invalid.
                if (CurrentLicense.ExpireAt < DateTime.UtcNow || CurrentLicense.Options.GetBool("SUITE") == false)
                {
                    LicenseChecker.SetLicenseInvalid();
                    LicenseChecker.SetLicense(CurrentLicense);
                    _logger.JalviviaInformation("Current license is not valid or missing SUITE option, the application is running in Demo mode!");
                    return;
                }
            }

            // Reached only with a present, SUITE-enabled license that has not expired, so this
            // marks it valid and publishes it.
            if (CurrentLicense != null && CurrentLicense.ExpireAt > DateTime.UtcNow)
            {
                LicenseChecker.SetLicenseValid();
                LicenseChecker.SetLicense(CurrentLicense);
            }
        }

        private void WorkingThread()
        {
            while (PutThreadToWork)
            {
                try
                {
                    this.GetLicense();
                    this.ManageLicense();
                }
                catch (Exception ex)
                {
                    // The failure is logged and the loop keeps running. CurrentLicense keeps its
                    // previous value, which then picks the next interval.
                    _logger.JalviviaWarning($"{ex}");
                }

                // The 2-minute retry applies only when no license was read. An expired license
                // counts as present and is rechecked after 12 hours.
                TimeSpan waitFor = CurrentLicense == null ? RefreshIntervalWhenMissing : RefreshIntervalWhenOk;
                autoResetEvent.WaitOne(waitFor);
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            PutThreadToWork = true;
            _logger.JalviviaInformation("License supplier service started");

            LicensingWorker = new Thread(new ThreadStart(this.WorkingThread));
            LicensingWorker.Start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            PutThreadToWork = false;
            autoResetEvent.Set();

            // Waits at most ten seconds for the worker, and stopping completes even if the thread
            // has not finished.
            LicensingWorker.Join(TimeSpan.FromSeconds(10));
            _logger.JalviviaInformation("License supplier service stopped");
            return Task.CompletedTask;
        }
    }
}
