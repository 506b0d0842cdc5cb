/*
 * Drains a channel of calendar push notifications in the background and marks the matching
 * calendars as pending a sync in the endpoint repository. Each notification's channel id is looked
 * up in the injected subscription dictionary to find its calendar id, and the ids are deduplicated
 * and written in batches. The loop ends when the service is stopped or the channel is completed.
 * Any other failure is logged, and the loop then waits for the next notifications.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorviLia.JOIN.Webserver.Services
{
    public class CalendarEventSaveService : BackgroundService
    {
        private readonly JoinWebServerConfigurationStore _configurationStore;
        private readonly Channel<GoogleCalendarNotification> _notifications;
        private readonly EndpointRepository _endpointRepository;
        private readonly ConcurrentDictionary<string, CalendarSubscription> _subscriptions;
        private readonly ILogger<CalendarEventSaveService> _logger;

        public CalendarEventSaveService(
            JoinWebServerConfigurationStore configurationStore,
            Channel<GoogleCalendarNotification> notifications,
            EndpointRepository endpointRepository,
            ConcurrentDictionary<string, CalendarSubscription> subscriptions,
            ILogger<CalendarEventSaveService> logger)
        {
            _configurationStore = configurationStore;
            _notifications = notifications;
            _endpointRepository = endpointRepository;
            _subscriptions = subscriptions;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    bool newNotifications = false;
                    try
                    {
                        newNotifications = await _notifications.Reader.WaitToReadAsync(stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // False means the channel was completed with nothing left to read, so no more
                    // notifications can arrive.
                    if (!newNotifications)
                    {
                        break;
                    }

                    if (newNotifications)
                    {
                        // The one-second pause lets a burst of notifications pile up so that one
                        // drain and few repository writes cover them; settings are read once per
                        // batch.
                        await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).IgnoreExceptions();
                        var settings = _configurationStore.Current.Settings;
                        var calendarIds = new HashSet<string>();
                        while (_notifications.Reader.TryRead(out var notification))
                        {
                            // With subscriptions disabled the notifications are still read, which
                            // empties the channel, but nothing is recorded.
                            if (settings.AdvancedSettings.UseCalendarSubscriptions)
                            {
                                var cid = GetCalendarId(notification.ChannelId);
                                // Channel ids with no known subscription give null and are
                                // skipped.
                                if (!string.IsNullOrEmpty(cid))
                                {
                                    calendarIds.Add(cid);
                                }
                                // Writes happen every 100 distinct ids: 250 distinct ids in one
                                // drain are written as 100, then 100, then the remaining 50 after
                                // the loop. Repeated ids don't raise the count.
                                if (calendarIds.Count >= 100)
                                {
                                    await _endpointRepository.SetPendingCalendarSync(calendarIds.ToList());
                                    calendarIds.Clear();
                                }
                            }
                        }
                        if (calendarIds.Any())
                        {
                            await _endpointRepository.SetPendingCalendarSync(calendarIds.ToList());
                        }
                    }

                }
                catch (OperationCanceledException)
                {
                    // ignore, this is normal during shutdown
                }
                catch (Exception ex)
                {
                    _logger.JalviviaError(ex, "Failed to save calendar subscription event. " + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Maps a notification channel id to the calendar id of its subscription, or null when none
        /// is registered.
        /// </summary>
        private string? GetCalendarId(string subscriptionId)
        {
            if (_subscriptions.TryGetValue(subscriptionId, out var subscription))
            {
                return subscription.CalendarId;
            }
            return null;
        }
    }
}
