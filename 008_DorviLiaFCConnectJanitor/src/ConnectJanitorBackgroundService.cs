/*
 * Runs a hosted loop that wakes every minute and, at most once per hour, deletes old rows through
 * the connect repository: heartbeats, then ended call sessions, then provisioned calls that have
 * no sessions. ExecuteAsync drives the loop, and PurgeDatabase_ifTimeForIt gates it with the
 * _earliestNextDbPurge timestamp. Each purge step catches and logs its own failure, so one failing
 * step does not stop the steps after it. The second constructor lets tests set the retention
 * period and stop after a single pass.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.DateAndTime;
using DorviLia.FC.Database;
using System;
using System.Threading;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ConnectJanitor
{
    public class ConnectJanitorBackgroundService : BackgroundService
    {
        private readonly ILogger<ConnectJanitorBackgroundService> _logger;
        private readonly ISynergyConnectRepository _connectRepository;
        /// <summary>
        /// Static, so a value passed to the second constructor changes the retention for every
        /// instance in the process, not only the one being built.
        /// </summary>
        private static TimeSpan _purgeCalldataInDatabaseAfter = TimeSpan.FromDays(32);
        private readonly TimeSpan _keepHeartbeatsFor = TimeSpan.FromDays(7);
        private readonly TimeSpan _workerLoopInterval = TimeSpan.FromMinutes(1);
        private readonly bool _runJustOnce;
        /// <summary>
        /// Leaves the 32-day call-data retention and _runJustOnce as false, so the loop runs until
        /// the host stops.
        /// </summary>
        public ConnectJanitorBackgroundService(ILogger<ConnectJanitorBackgroundService> logger, ISynergyConnectRepository connectRepository)
        {
            _logger = logger;
            _connectRepository = connectRepository;
        }
        public ConnectJanitorBackgroundService(ILogger<ConnectJanitorBackgroundService> logger, TimeSpan purgeCalldataInDatabaseAfter, ISynergyConnectRepository connectRepository, bool runJustOnce = false)
        {
            _logger = logger;
            _connectRepository = connectRepository;
            _purgeCalldataInDatabaseAfter = purgeCalldataInDatabaseAfter;
            _runJustOnce = runJustOnce;
        }
        /// <summary>
        /// Starts as DateTime.MinValue, so the first loop pass always purges at once.
        /// </summary>
        private DateTime _earliestNextDbPurge;
        public bool HasCompletedWorkerLoopAtLeastOnce { get; private set; }
        /// <summary>
        /// Works as a time gate. For example, a purge at 10:00 with purgeIntervalInMinutes 60 sets
        /// the next slot to 11:00, so passes from 10:01 to 10:59 return early.
        /// </summary>
        private async Task PurgeDatabase_ifTimeForIt(int purgeIntervalInMinutes, CancellationToken? cancellationtoken)
        {
            if (_earliestNextDbPurge > DateTime.UtcNow)
            {
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    _logger.JalviviaTrace("Purge did nothing, earliest time for next purge is in '{TimeUntilNextPurge}'.", new object[] { _earliestNextDbPurge.TimetoOrAgoCompact() });
                }
                return;
            }
            try
            {
                await PurgeHeartbeats(cancellationtoken);
                await PurgeCallSessions(cancellationtoken);
                await PurgeOldProvisionedCallsThatHasZeroCallSessions(cancellationtoken);
            }
            finally
            {
                // Set in finally so that the next slot is still pushed forward when a step throws
                // or the token stops the steps. Without it, the loop would retry every minute.
                _earliestNextDbPurge = DateTime.UtcNow.AddMinutes(purgeIntervalInMinutes);
            }
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.JalviviaInformation("The janitor background service has started.");
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    if (_logger.IsEnabled(LogLevel.Trace))
                    {
                        _logger.JalviviaTrace("Inner worker loop, running every '{WorkerLoopInterval}'.", new object[] { _workerLoopInterval.TimespantoCompact() });
                    }
                    // The loop checks every minute but passes 60 here, so database purges happen
                    // about once per hour.
                    await PurgeDatabase_ifTimeForIt(60, stoppingToken);
                    // The flag is raised only after the first full purge attempt, so a caller
                    // polling it knows the first pass has finished.
                    if (!HasCompletedWorkerLoopAtLeastOnce)
                    {
                        HasCompletedWorkerLoopAtLeastOnce = true;
                        // With _runJustOnce, the method returns after the first pass and never
                        // delays.
                        if (_runJustOnce) // For unittestibility
                        {
                            return;
                        }
                    }
                    await Task.Delay(_workerLoopInterval, stoppingToken).IgnoreExceptions();
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Normal shutdown completed.
            }
            _logger.JalviviaInformation("The janitor background service is stopping.");
        }
        /// <summary>
        /// Heartbeats use their own fixed 7-day window and do not depend on the call-data
        /// retention.
        /// </summary>
        private async Task PurgeHeartbeats(CancellationToken? cancellationtoken)
        {
            string humanFriendlyRemoveHeartbeatsOlderThan = _keepHeartbeatsFor.TimespantoCompact();
            try
            {
                // True when the token is null or not cancelled. The repository call itself gets no
                // token, so a purge already running is not interrupted.
                if (cancellationtoken is not { IsCancellationRequested: true })
                {
                    _logger.JalviviaDebug("Purging heart beats in database that are older than '{RemoveHeartbeatsOlderThan}'.", new object[] { humanFriendlyRemoveHeartbeatsOlderThan });
                    await _connectRepository.PurgeOldHeartbeats(_keepHeartbeatsFor);
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "Failed with '{ErrorMessageErrorMessage}' when trying to cleanup old heartbeats that are older than '{RemoveHeartbeatsOlderThan}' in the database.", new object[] { e.Message, humanFriendlyRemoveHeartbeatsOlderThan });
            }
        }
        private async Task PurgeCallSessions(CancellationToken? cancellationToken)
        {
            string humanFriendlyRemoveCallsessionsOlderThan = _purgeCalldataInDatabaseAfter.TimespantoCompact();
            try
            {
                if (cancellationToken is not { IsCancellationRequested: true })
                {
                    _logger.JalviviaDebug("Deleting all gatewaycall activities that was ended for more than '{RemoveCallsessionsOlderThan}'.", new object[] { humanFriendlyRemoveCallsessionsOlderThan });
                    await _connectRepository.Prune_ongoingGatewaycallactivities(_purgeCalldataInDatabaseAfter);
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "Failed with '{ErrorMessage}' when trying to cleanup old call sessions (GatewaycallActivity) that are older than '{RemoveCallsessionsOlderThan}' in the database.", new object[] { e.Message, humanFriendlyRemoveCallsessionsOlderThan });
            }
        }
        /// <summary>
        /// Runs after the call-session step within the same purge and uses the same retention
        /// period.
        /// </summary>
        private async Task PurgeOldProvisionedCallsThatHasZeroCallSessions(CancellationToken? cancellationToken)
        {
            string humanFriendlyRemoveProvisionedCallsOlderThan = _purgeCalldataInDatabaseAfter.TimespantoCompact();
            try
            {
                if (cancellationToken is not { IsCancellationRequested: true })
                {
                    _logger.JalviviaDebug("Deleting 'loose' old provisioned calls (with no call sessions) that was planned to end for more than '{RemovedProvisionedCallsOlderThan}'.", new object[] { humanFriendlyRemoveProvisionedCallsOlderThan });
                    await _connectRepository.Prune_oldGatewaycalls(_purgeCalldataInDatabaseAfter);
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "Failed with '{ErrorMessage}' when trying to cleanup old provisioned calls that are older than '{RemovedProvisionedCallsOlderThan}' in the database.", new object[] { e.Message, humanFriendlyRemoveProvisionedCallsOlderThan });
            }
        }
    }
}
