/*
 * Runs a one-minute loop that, while calendar subscriptions are switched on in the current
 * settings, reloads the stored subscriptions into the shared concurrent map and then renews Google
 * watch channels. The reload comes first so that renewal judges expiry against what is stored
 * rather than against a stale map. Renewal drops expired rows, picks endpoint aliases that lack a
 * long-enough channel, subscribes them in batches through a GoogleCalendarAPIWrapper built from
 * the settings, and saves each new channel to the repository and the map.
 */
using System.Collections.Concurrent;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorviLia.JOIN.Webserver.Services
{
    /// <summary>
    /// Keeps the channel id → calendar map that CalendarEventSaveService reads in step with
    /// synergyjoin.calendarsubscriptions, and renews the Google watch channels of the Google
    /// calendars before they expire, so push notifications keep reaching /gcal-events.
    /// </summary>
    public class CalendarSubscriptionService : BackgroundService
    {
        private const string NotificationPath = "/gcal-events";
        // GoogleCalendarAPIWrapper takes at most this many calendars in one batch.
        private const int BatchSize = 100;

        private readonly JoinWebServerConfigurationStore _configurationStore;
        private readonly CalendarSubscriptionRepository _calendarSubscriptionRepository;
        private readonly ConcurrentDictionary<string, CalendarSubscription> _subscriptions;
        private readonly ILogger<CalendarSubscriptionService> _logger;
        private readonly ILogger<GoogleCalendarAPIWrapper> _googleLogger;

        public CalendarSubscriptionService(
            JoinWebServerConfigurationStore configurationStore,
            CalendarSubscriptionRepository calendarSubscriptionRepository,
            ConcurrentDictionary<string, CalendarSubscription> subscriptions,
            ILogger<CalendarSubscriptionService> logger,
            ILogger<GoogleCalendarAPIWrapper> googleLogger)
        {
            _configurationStore = configurationStore;
            _calendarSubscriptionRepository = calendarSubscriptionRepository;
            _subscriptions = subscriptions;
            _logger = logger;
            _googleLogger = googleLogger;
        }

        /// <summary>
        /// Settings are read afresh on each pass, so switching the feature on or off takes effect
        /// within a minute without a restart. Failures other than cancellation are logged and the
        /// loop goes on. The delay follows every pass, whether it worked, failed or was skipped.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var settings = _configurationStore.Current.Settings;
                    // When the feature is off, the map is neither reloaded nor cleared, so it
                    // keeps whatever it last held.
                    if (settings.AdvancedSettings.UseCalendarSubscriptions)
                    {
                        await LoadSubscriptions();
                        await RenewSubscriptions(settings, stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // ignore, this is normal during shutdown
                }
                catch (Exception ex)
                {
                    _logger.JalviviaError(ex, "Failed to update calendar subscriptions. " + ex.Message);
                }

                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).IgnoreExceptions();
            }
        }

        /// <summary>
        /// Replaces the map's content with the stored subscriptions, keyed by subscription id,
        /// which Google sends back as the channel id.
        /// </summary>
        internal async Task LoadSubscriptions()
        {
            // Upserting first and removing leftovers second, instead of clearing, keeps readers
            // from seeing the map emptied during a reload.
            var stored = await _calendarSubscriptionRepository.GetAll();
            foreach (var subscription in stored)
            {
                _subscriptions[subscription.Id] = subscription;
            }
            // Except uses the default string comparison here, so ids match case-sensitively,
            // unlike the alias matching in RenewSubscriptions.
            foreach (var id in _subscriptions.Keys.Except(stored.Select(x => x.Id)).ToList())
            {
                _subscriptions.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// A calendar gets a new channel when it has none that lives past the next renewal round
        /// (a tenth of the subscription duration). Expired rows are deleted.
        /// </summary>
        internal async Task RenewSubscriptions(ApplicationSettings settings, CancellationToken cancellationToken)
        {
            // For any non-Google calendar type this returns before touching the map or the
            // repository, so expired rows are not deleted either.
            if (settings.CalendarType != (int)CalendarAPIType.GOOGLE_SERVICE_ACCOUNT && settings.CalendarType != (int)CalendarAPIType.GOOGLE_USER_ACCOUNT)
            {
                return;
            }

            var duration = TimeSpan.FromMinutes(settings.AdvancedSettings.CalendarSubscriptionDurationMinutes);
            // Example: a 600-minute duration gives renewBefore = now + 60 minutes. A channel
            // expiring in 45 minutes is replaced now; one expiring in 90 minutes is not. With one
            // pass a minute, that leaves about 60 passes to retry before the old channel lapses.
            var renewBefore = DateTime.UtcNow.Add(duration / 10);

            // ToList snapshots the expired entries so the map can change inside the loop. A
            // failing Delete throws out of the method, and the whole pass is retried a minute
            // later.
            foreach (var expired in _subscriptions.Values.Where(x => x.Expires < DateTime.UtcNow).ToList())
            {
                await _calendarSubscriptionRepository.Delete(expired.Id);
                _subscriptions.TryRemove(expired.Id, out _);
            }

            // Candidates are the non-empty aliases, deduplicated ignoring case, minus those
            // already covered by a channel for the same calendar id (also compared ignoring case)
            // that outlives renewBefore. For example, "RoomA" and "rooma" give one candidate.
            var calendarsToRenew = settings.endpoints
                .Select(x => x.Alias)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(alias => !_subscriptions.Values.Any(x => string.Equals(x.CalendarId, alias, StringComparison.OrdinalIgnoreCase) && x.Expires > renewBefore))
                .ToList();
            if (!calendarsToRenew.Any())
            {
                return;
            }

            var address = $"http://{settings.APIListeningAddress}:{settings.APIPort}{NotificationPath}";
            var googleApi = CreateGoogleApi(settings);
            // Chunk turns, for example, 250 calendars into batches of 100, 100 and 50.
            foreach (var batch in calendarsToRenew.Chunk(BatchSize))
            {
                // Each calendar gets a fresh GUID as its subscription id; the result's
                // SubscriptionId then keys the map.
                var results = await googleApi.SubscribeToCalendarsBatchAsync(batch.Select(x => (Guid.NewGuid().ToString(), x)).ToList(), address, duration, cancellationToken);
                foreach (var result in results)
                {
                    // That calendar stays uncovered and is retried on the next pass.
                    if (result.Channel == null)
                    {
                        _logger.JalviviaWarning($"Failed to subscribe to calendar {result.CalendarId}: {result.ErrorCode} {result.ErrorMessage}");
                        continue;
                    }

                    // Google gives the expiration in milliseconds since the epoch.
                    var subscription = new CalendarSubscription
                    {
                        Id = result.SubscriptionId,
                        CalendarId = result.CalendarId,
                        ResourceId = result.Channel.ResourceId,
                        Expires = result.Channel.Expiration.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(result.Channel.Expiration.Value).UtcDateTime : DateTime.UtcNow.Add(duration)
                    };
                    // The channel is stored before it enters the map, so a failing Save leaves no
                    // unsaved channel in the map.
                    await _calendarSubscriptionRepository.Save(subscription);
                    _subscriptions[subscription.Id] = subscription;
                }
            }
            // The count includes calendars whose subscribe call failed above.
            _logger.JalviviaInformation($"Renewed calendar subscriptions for {calendarsToRenew.Count} calendars");
        }

        /// <summary>
        /// The same credentials as the Google calendar integration: a service account when its file
        /// is configured, otherwise the user account. Stored secrets are decrypted here.
        /// </summary>
        private GoogleCalendarAPIWrapper CreateGoogleApi(ApplicationSettings settings)
        {
            // Only a non-empty service account file decides the choice; both paths share the
            // product name, page size and calendar proxy.
            if (!string.IsNullOrEmpty(settings.GoogleServiceAccountFileContent))
            {
                return GoogleCalendarAPIWrapper.CreateWithServiceAccount(_googleLogger, "Synergy JOIN", settings.GoogleServiceActOnBehalfOfEmail,
                    EncryptionHelper.tryDecrypt(settings.GoogleServiceAccountFileContent), settings.AdvancedSettings.GoogleCalendarPageSize,
                    WebProxyFactory.CreateWebProxyForCalendars(settings));
            }

            return GoogleCalendarAPIWrapper.CreateWithUserAccount(_googleLogger, "Synergy JOIN", settings.GoogleUserAccountClientId,
                EncryptionHelper.tryDecrypt(settings.GoogleUserAccountClientSecret), EncryptionHelper.tryDecrypt(settings.GoogleUserAccountRefreshToken),
                settings.AdvancedSettings.GoogleCalendarPageSize, WebProxyFactory.CreateWebProxyForCalendars(settings));
        }
    }
}
