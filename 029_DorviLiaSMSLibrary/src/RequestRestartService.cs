/*
 * Coordinates a graceful restart. Callers watch CancellationToken or IsRestartRequested, and
 * services that must finish their work register through RegisterCriticalService. RequestRestart
 * cancels the token and starts a background task that polls once per second until no registered
 * service reports IsRunning, then asks the host to stop. If services are still running five
 * minutes after the request, the process exits with code 1 instead.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library
{
    public class RequestRestartService
    {
        private readonly ILogger<RequestRestartService> _logger;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly CancellationTokenSource cts;
        private CancellationTokenSource linkedCts;
        private readonly List<ICriticalService> criticalServices;
        private DateTime requestRestartTime;
        private TimeSpan maxTimeToWait;
        private bool _isRestartRequested;

        public RequestRestartService(ILogger<RequestRestartService> logger, IHostApplicationLifetime hostApplicationLifetime)
        {
            _logger = logger;
            _hostApplicationLifetime = hostApplicationLifetime;
            cts = new CancellationTokenSource();
            criticalServices = new List<ICriticalService>();
            maxTimeToWait = TimeSpan.FromMinutes(5);
        }

        public event EventHandler RestartRequested;
        /// <summary>
        /// Created on first read and reused. The linked token is cancelled by either RequestRestart
        /// or the host's own stopping signal, so readers see both.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get
            {
                if (linkedCts == null)
                {
                    linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, _hostApplicationLifetime.ApplicationStopping);
                }
                return linkedCts.Token;
            }
        }

        public virtual bool IsRestartRequested
        {
            // Also true once the host is stopping, so a later RequestRestart returns without doing
            // anything.
            get => _isRestartRequested || CancellationToken.IsCancellationRequested;
            private set => _isRestartRequested = value;
        }

        public void RequestRestart()
        {
            if (IsRestartRequested)
            {
                return;
            }

            _logger.JalviviaInformation($"Starting graceful restart");

            requestRestartTime = DateTime.UtcNow;
            IsRestartRequested = true;
            // Handlers run synchronously on the caller's thread, before the token is cancelled.
            RestartRequested?.Invoke(this, null);
            cts.Cancel();
            Task.Run(() =>
            {
                // Wait until all critical services have finished their work. If maxTimeToWait has elapsed, 
                // we will exit 1.
                ShutdownWhenServicesAreDone();

            });
        }


        private void ShutdownWhenServicesAreDone()
        {
            while (true)
            {
                // The query is lazy, so both the Any check and the timeout message re-read
                // IsRunning at the moment they run.
                var someServicesAreRunning = criticalServices.Where(x => x.IsRunning);
                if (!someServicesAreRunning.Any())
                {
                    _hostApplicationLifetime.StopApplication();
                    return;
                }

                // Example: with a request at 10:00:00 UTC and the five-minute limit, the first
                // check after 10:05:00 exits the process.
                if (requestRestartTime.Add(maxTimeToWait) < DateTime.UtcNow)
                {
                    _logger.JalviviaWarning("Timeout reached waiting for " + string.Join(" ", someServicesAreRunning.Select(x => x.GetType().Name)) + " to finish");
                    Environment.Exit(1);
                    return;
                }

                // If the host is already stopping, the loop ends without calling StopApplication
                // or exiting.
                if (_hostApplicationLifetime.ApplicationStopping.IsCancellationRequested)
                {
                    break;
                }

                Thread.Sleep(1000);
            }
        }

        public void RegisterCriticalService(ICriticalService service)
        {
            criticalServices.Add(service);
        }
    }

}
