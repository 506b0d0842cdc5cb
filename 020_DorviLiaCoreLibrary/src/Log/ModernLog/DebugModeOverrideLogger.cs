/*
 * Writes one information log line each time the notifier reports that the debug override was
 * switched on or off, and skips a report that repeats the last logged state. The constructor
 * subscribes at once, so events raised before the host starts are still seen. StartAsync
 * subscribes again only after a StopAsync has unsubscribed, and both run under a lock, so the
 * handler is attached at most once per instance. The last logged state is static, so every
 * instance in the process shares it: a second instance stays silent about a state the first one
 * already logged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Library.Log.ModernLog
{
    public class DebugModeOverrideLogger : IHostedService
    {
        private readonly ILogger<DebugModeOverrideLogger> _logger;
        private readonly IOldDebugModeChangedNotifier _notifier;
        private readonly object _subscriptionLock = new object();
        private bool _isSubscribed;
        public const string StartOfLogMessage = "The log mode DEBUG override is turned ";
        /// <summary>
        /// Null until the first event, so the first ON or OFF report always logs; because it
        /// outlives instances, tests clear it with the reset method below.
        /// </summary>
        private static bool? _lastState; // Static to ensure consistency across instances

        public DebugModeOverrideLogger(ILogger<DebugModeOverrideLogger> logger, IOldDebugModeChangedNotifier notifier)
        {
            _logger = logger;
            _notifier = notifier;

            // Initial subscription happens here
            _notifier.OnDebugModeChanged += OnDebugModeChanged;
            _isSubscribed = true;
        }



        public Task StartAsync(CancellationToken cancellationToken)
        {
            lock (_subscriptionLock)
            {
                // The flag set in the constructor makes this a no-op on the first start, which
                // avoids a second subscription and duplicate log lines.
                if (!_isSubscribed)
                {
                    _notifier.OnDebugModeChanged += OnDebugModeChanged;
                    _isSubscribed = true;
                }
            }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_subscriptionLock)
            {
                if (_isSubscribed)
                {
                    _notifier.OnDebugModeChanged -= OnDebugModeChanged;
                    _isSubscribed = false;
                }
            }
            return Task.CompletedTask;
        }

        private void OnDebugModeChanged(object? sender, DebugModeChangedEventArgs e)
        {
            // Check if the state changed
            if (ShouldLogHasChangedMode(e.DebugModeWasTurnedOn))
            {
                if (e.DebugModeWasTurnedOn)
                {
                    _logger.LogInformation($"{StartOfLogMessage}ON. Was overridden by '{e.TriggeredBy}'.\n" +
                        $"Until override is turned off, any config for 'DorviLia' root namespace in 'appsettings.json' will be ignored, it will behave as if set to 'Trace'.\n" +
                        $"Settings for lower levels under 'DorviLia', like 'DorviLia.ResourceManager' will still be respected, both when set to higher or lower levels.");
                }
                else
                {
                    // Log only when toggling off
                    _logger.LogInformation("The log mode DEBUG override is turned OFF. All log mode settings are controlled by 'appsettings.json'.");
                }
            }
        }


        /// <summary>
        /// Example: the events ON, ON, OFF log twice. The first ON differs from null and is stored,
        /// the second ON matches and returns false, and OFF differs again.
        /// </summary>
        private bool ShouldLogHasChangedMode(bool newState)
        {
            if (newState == _lastState)
            {
                return false;
            }

            _lastState = newState;
            return true;
        }

        // Method to reset for testing
        public static void ResetTheShouldLogFlag_OnlyUsedByTests()
        {
            _lastState = null;
        }
    }
}
