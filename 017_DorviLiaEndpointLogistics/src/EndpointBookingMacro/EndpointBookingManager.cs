/*
 * Runs background upkeep for the booking macro on its own thread while the macro is enabled in
 * config. Each pass of the loop syncs the participant cache no more than about hourly, and, when
 * bot credentials are enabled, tells the bot client to clean its list of ongoing calls. Passes are
 * ten minutes apart. Start stops a running loop before launching a new one with a fresh
 * cancellation token. Stop cancels that token and waits at most ten seconds for the thread.
 */
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.EndpointLogistics.BotManagement;
using DorviLia.EndpointLogistics.Models;
using System;

namespace DorviLia.EndpointLogistics.EndpointBookingMacro
{
    public class EndpointBookingManager
    {
        private readonly ILogger<EndpointBookingManager> _logger;
        /// <summary>
        /// Replaced with a new source on each Start, so a cancelled token is never reused.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private ConfigModel _config;
        private ParticipantCache _participantCache;
        private IBotClient _botClient;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first pass always finds more than an hour elapsed
        /// and syncs at once.
        /// </summary>
        private DateTime _lastUserCacheSync;
        private Thread _workerThread;
        private bool ThreadRunning;

        public EndpointBookingManager(
                    ILogger<EndpointBookingManager> logger,
                    ConfigModel config,
                    ParticipantCache participantCache,
                    IBotClient botClient)

        {
            _logger = logger;
            _participantCache = participantCache;
            _config = config;
            _botClient = botClient;
        }

        /// <summary>
        /// Does nothing beyond stopping a running loop when BookingMacroEnabled is false.
        /// </summary>
        public void Start()
        {
            if (ThreadRunning)
            {
                Stop();
            }

            if (_config.BookingMacroEnabled)
            {
                _logger.JalviviaInformation($"Starting booking macro maintenance service");
                _cts = new CancellationTokenSource();
                _workerThread = new Thread(WorkerLoop);
                _workerThread.Start();
                ThreadRunning = true;
            }
        }

        public void Stop()
        {
            _logger.JalviviaInformation($"Stopping booking macro maintenance service");
            _cts.Cancel();
            _workerThread.Join(TimeSpan.FromSeconds(10));
            ThreadRunning = false;
        }

        /// <summary>
        /// An error in one pass is logged and the loop goes on. Cancelling the token makes
        /// Task.Delay throw, which breaks out of the loop.
        /// </summary>
        private async void WorkerLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    ParticipantCacheSync();
                    CleanTeamsBotCalls();
                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, $"An error occured during booking macro maintenance");
                }

                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(10), _cts.Token);
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        private async void ParticipantCacheSync()
        {
            //the user cache should only sync about once per hour
            if (DateTime.UtcNow - _lastUserCacheSync > TimeSpan.FromHours(1))
            {
                _logger.JalviviaInformation($"Starting participant cache sync");
                await _participantCache.SyncCache();
                _lastUserCacheSync = DateTime.UtcNow;
            }
        }


        private void CleanTeamsBotCalls()
        {
            if (_config.BotGraphCredentials != null && _config.BotGraphCredentials.Enabled)
            {
                _logger.JalviviaDebug($"Cleaning teams bot call list");
                _botClient.CleanOngoingCallList();
            }
        }
    }
}
