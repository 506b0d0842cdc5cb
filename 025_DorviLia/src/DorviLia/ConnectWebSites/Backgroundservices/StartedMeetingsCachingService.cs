using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.DateAndTime;

using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

using DorviLia.Core.Library.Log;

using DorviLia.Core.Library.Log.ModernLog;

using DorviLia.FC.Database;
using DorviLia.FC.Library.Models;
using System.Threading;

namespace DorviLia.ConnectWebSites.Backgroundservices
{
    /// <summary>
    /// Read side of the started-meetings cache, keyed by gateway call activity id.
    /// </summary>
    public interface IStartedMeetingsCachingService
    {
        /// <summary>
        /// Gets the current meeting info, if it exists, otherwise returns null.
        /// </summary>
        StartedMeetingInfo? GetCurrentInfo(string gatewaycallActivityId);

        /// <summary>
        /// Called only when a <see cref="CallState"/> changes on a meeting.
        /// </summary>
        event Action<StartedMeetingInfo>? CallStateChanged;
    }

	/// <summary>
	/// Service that caches all started meetings from both the database and incoming monitor heartbeats.
	/// Runs as a continuous background service that periodically performs cleanup operations.
	/// </summary>
	public class StartedMeetingsCachingService : BackgroundService, IStartedMeetingsCachingService
    {
        /// <summary>
        /// If no heartbeat is received for a call within this timespan, it will be declared as dead/not active.
        /// </summary>
        private readonly TimeSpan _declareDeadWhenNoHeartbeat;
        
        /// <summary>
        /// How often the background service should verify that certain cached meetings are still active.
        /// </summary>
        private readonly TimeSpan _workerInterval;
        
        /// <summary>
        /// All cached meetings that have not been active/updated for longer than this timespan will be removed from cache.
        /// </summary>
        private readonly TimeSpan _persistForMax;



        /// <summary>
        /// Called only when a <see cref="CallState"/> changes on a meeting.
        /// </summary>
        public event Action<StartedMeetingInfo>? CallStateChanged;

        /// <summary>
        /// Values are changed in place by the update delegates, so a reference from GetCurrentInfo
        /// sees later heartbeat changes without any lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, StartedMeetingInfo> _meetings = new();

        public StartedMeetingsCachingService(
            ILogger<StartedMeetingsCachingService> logger,
            IMeetingControlRepository databaseRepository,
            ICallHeartbeatReceiver callHeartbeatReceiver,
            TimeSpan? workerLoopInterval = null,
            TimeSpan? persistForMax = null,
            TimeSpan? declareDeadWhenNoHeartbeat = null)
        {
            _logger = logger;
            _dbRepository = databaseRepository;
            _callHeartbeatReceiver = callHeartbeatReceiver;
            // Defaults: a one-minute sweep, a 12-hour window and a 5-minute silence limit. A call
            // is marked dead 5 to 6 minutes after its last heartbeat.
            _workerInterval = workerLoopInterval ?? TimeSpan.FromMinutes(1);
            _persistForMax = persistForMax ?? TimeSpan.FromHours(12);
            _declareDeadWhenNoHeartbeat = declareDeadWhenNoHeartbeat ?? TimeSpan.FromMinutes(5);
        }

        private readonly ILogger<StartedMeetingsCachingService> _logger;
        private readonly ICallHeartbeatReceiver _callHeartbeatReceiver;
        private readonly IMeetingControlRepository _dbRepository;

        #region Base overrides
        /// <summary>
        /// Loading must finish before subscribing. The load overwrites entries with the indexer, so
        /// a row written after a heartbeat would replace fresher live state.
        /// </summary>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            // First: load all calls already in database (ongoing or recent)
            await LoadOngoingCallsFromDatabase(cancellationToken);

            // Second: subscribe to new heartbeat events
            if (!cancellationToken.IsCancellationRequested)
                await _callHeartbeatReceiver.ListenForConnectMessage(HeartbeatEventsListener);

            // ExecuteAsync starts only here, so the cache is filled before the first sweep runs.
            await base.StartAsync(cancellationToken);
        }

		/// <summary>
		/// Main background service execution that runs continuously until stopping.
		/// Periodically performs cleanup operations:
		/// - Marks meetings without recent heartbeats as dead
		/// - Removes expired meetings from cache
		/// </summary>
		/// <param name="stoppingToken">Cancellation token to stop the background service</param>
		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    // The delay comes first, so the first sweep runs one interval after start.
                    // Cancellation ends the delay with OperationCanceledException, which is caught
                    // below.
                    await Task.Delay(_workerInterval, stoppingToken);
                    if (!stoppingToken.IsCancellationRequested)
                        MarkMeetingsThatHasDied();

                    if (!stoppingToken.IsCancellationRequested)
                        RemoveExpiredMeetings();
                }
                
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Normal cancellation, suppress and exit
                return;
            }
            catch(Exception e)
            {
                _logger.JalviviaError(e);
                // Other failures are logged and rethrown so the hosted service ends faulted, not
                // silently stopped.
                throw;
            }
            finally
            {
                // The receiver is disposed on every exit path, including normal cancellation.
                Cleanup();
            }
        }
        #endregion

        public StartedMeetingInfo? GetCurrentInfo(string gatewaycallActivityId)
        {
            // Null for ids never seen and for entries already removed as expired.
            return _meetings.GetValueOrDefault(gatewaycallActivityId);
        }

        #region Get from heartbeats

        /// <summary>
        /// Handles incoming RabbitMQ heartbeat messages from meeting monitors.
        /// Main event handler that:
        /// 1. Parses the incoming RabbitMQ message
        /// 2. Validates message content and type
        /// 3. Calls UpsertInfoFromHeartbeat only if the message is valid
        /// </summary>
        /// <param name="sender">Event sender (not used)</param>
        /// <param name="args">RabbitMQ message event arguments containing the serialized heartbeat data</param>
        private Task HeartbeatEventsListener(object? sender, BasicDeliverEventArgs args)
        {
            // Declared outside the try so the catch can still log the content type.
            Message<CallMonitorDataClass>? parsedHeartbeat = null;
            try
            {

                parsedHeartbeat = RabbitmqMessageParsingHelper.ParseReceivedMessage<CallMonitorDataClass>(args);
                
                if (parsedHeartbeat == null)
                {
                    _logger.JalviviaWarning("Received RabbitMq message that was expected to be an heartbeat message that was null after parsing to 'CallMonitorDataClass', ignoring.");
                    return Task.CompletedTask;
                }

                // Only message versions up to 1 are understood.
                if (parsedHeartbeat.Version > 1)
                {
                    _logger.JalviviaWarning($"Received heartbeat message with version '{parsedHeartbeat.Version}', ignoring.");
                    return Task.CompletedTask;
                }

                // Exact, case-sensitive match on the content type.
                if (parsedHeartbeat.ContentType != "CallHeartbeat")
                {
                    _logger.JalviviaWarning("Received heartbeat message with content type '" + parsedHeartbeat?.ContentType + "', ignoring.");
                    return Task.CompletedTask;
                }

                if (parsedHeartbeat.Content == null)
                {
                    _logger.JalviviaWarning("Received heartbeat message with content type '" + parsedHeartbeat?.ContentType + "' has no content after parsing, ignoring.");
                    return Task.CompletedTask;
                }

                var info = parsedHeartbeat.Content;
                // Copied onto the content only. The cache stamps LastActivitySeen with local
                // receive time, not this timestamp.
                info.TimeStamp = parsedHeartbeat.Timestamp;
                _logger.JalviviaDebug("Received new heartbeat event from call: " + info.GatewayCallActivityID);
                
                // Only treat as valid heartbeat if content and headers are as expected
                UpsertInfoFromHeartbeat(info);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying handle incoming RabbitMq heartbeat message of type '{parsedHeartbeat?.ContentType}'.");

                // Ignore failure of parsing, since we want to continue receiveing heatbeats and treating correct ones,
                // if there is a bug in the sender application that shouldn't prevent us from receiving heartbeats from other applications
                // that works as expected
            }
            // The handler always completes and never faults, so one bad message cannot stop the
            // consumer.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Updates or adds meeting info to the cache based on heartbeat data.
        /// Fires <see cref="CallStateChanged"/> raise only when <see cref="StartedMeetingInfo.CallState"/> is changed from last meeting info.
        /// </summary>
        /// <param name="heartbeatFromMeeting">The heartbeat data from the meeting/monitor</param>
        private void UpsertInfoFromHeartbeat(CallMonitorDataClass heartbeatFromMeeting)
        {
            try
            {
                var result = UpdateMeetingInfoWithHeartbeatData(heartbeatFromMeeting);

                // Raised after the dictionary update and outside its delegates. A throwing
                // subscriber is caught and logged below and skips any later handlers.
                if (result.stateChanged)
                    CallStateChanged?.Invoke(result.meetInfo);
            } 
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
            }
        }

        /// <summary>
        /// Updates the cache dictionary with new heartbeat data for a meeting.
        /// Creates new entry if the meeting doesn't exist, otherwise updates existing entry.
        /// 
        /// Thread-safe operation using ConcurrentDictionary.AddOrUpdate.
        /// </summary>
        /// <param name="heartbeatFromMeeting">The heartbeat data containing updated meeting information</param>
        /// <returns>
        /// Tuple containing:
        /// - meetInfo: The updated StartedMeetingInfo object
        /// - stateChanged: True if the CallState was changed from previous state
        /// </returns>
        private (StartedMeetingInfo meetInfo, bool stateChanged) UpdateMeetingInfoWithHeartbeatData(CallMonitorDataClass heartbeatFromMeeting)
        {
            // Set inside the AddOrUpdate delegates. These can run more than once under contention,
            // and each run overwrites the flag, so the last run decides.
            bool stateChanged = false;
            var thisState = heartbeatFromMeeting.CallState;

            var meetInfo = _meetings.AddOrUpdate(

                heartbeatFromMeeting.GatewayCallActivityID,

                key => 
                {
                    // A call seen for the first time always counts as a state change, so its first
                    // heartbeat is announced.
                    stateChanged = true;
                    return new StartedMeetingInfo
                    {
                        GatewaycallActivityId = key,                                       
                        CallState = thisState,                                      
                        LastActivitySeen = DateTimeOffset.UtcNow,
                        MeetingTypeConnect = heartbeatFromMeeting.MeetingType,
                        MeetingUrl = heartbeatFromMeeting.MeetingURL,
                    };
                },
                (key, existing) =>
                {
                    // We found the meeting info, update it and return
                    var oldValue = existing.CallState;
                    // The existing object is updated in place and returned, so the key keeps the
                    // same instance.
                    existing.CallState = thisState;
                    existing.LastActivitySeen= DateTimeOffset.UtcNow;
                    existing.MeetingTypeConnect = heartbeatFromMeeting.MeetingType;
                    existing.MeetingUrl = heartbeatFromMeeting.MeetingURL;
                    // Repeated heartbeats with the same state raise nothing. A concluded call that
                    // reports InCall again does raise the event.
                    stateChanged = oldValue != thisState;

                    return existing;
                });
            return (meetInfo, stateChanged);
        }
        #endregion

        #region Get from database
        /// <summary>
        /// Loads ongoing and recently started call activities from the database and populates the cache.
        /// This ensures the service starts with the correct meeting information.
        /// </summary>
        private async Task LoadOngoingCallsFromDatabase(CancellationToken cancellationToken)
        {
            try
            {
                // Uses the same window as expiry, so nothing is loaded that the first sweep would
                // drop at once.
                var activities = await _dbRepository.GetOngoingCallsessionsOrRecentlyStarted(_persistForMax);

                foreach (var activity in activities)
                {
                    // Stopping mid-load leaves a partial cache. StartAsync then also skips
                    // subscribing.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Cache key is the call activity identifier
                    string key = activity.Id;

                    // Default to InCall for activities without an end time until we receive a live heartbeat
                    _meetings[key] = new StartedMeetingInfo
                    {
                        GatewaycallActivityId = activity.Id,
                        MeetingTypeConnect = activity.MeetingTypeIdentifier,
                        CallState = activity.ActualEndAt == null ? CallState.InCall : CallState.CallConcluded,
                        LastActivitySeen = activity.ActualEndAt == null ? DateTimeOffset.UtcNow : activity.ActualEndAt,
                    };
                }

                // Active means no end time in the database, matching the InCall default above.
                var activeCount = activities.Count(c => c.ActualEndAt == null);
                _logger.JalviviaInformation($"Cached a total of {activities.Count} meetings, where {activeCount} are ongoing/active calls.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Ignore cancellation during startup
            }
            catch (Exception ex)
            {
                // With no database the cache starts empty and is filled only from heartbeats.
                _logger.JalviviaError(ex, "Failed with '" + ex.Message + "' when trying to cache call activities from database on startup. Will start without pre-cached data.");
                // Do not throw; if the DB can't be reached we still start the background service
            }
        }
        #endregion

        #region Cleanup

        /// <summary>
        /// Marks meetings without recent heartbeats as dead/ended.
        /// Re-checks the heartbeat condition inside the atomic update
        /// before marking each meeting as ended.
        /// </summary>
        private void MarkMeetingsThatHasDied()
        {
            try
            {
                // Computed once per pass. With the 5-minute default, a sweep at 12:10 gives a
                // cutoff of 12:05, so a call last seen at 12:04 is marked.
                var isDeadIfNotActiveSince = DateTimeOffset.UtcNow - _declareDeadWhenNoHeartbeat;
                var callsMarkedAsDead = new List<StartedMeetingInfo>();

                // First pass: find candidates (active meetings without recent heartbeats)
                var candidateMeetings = _meetings
                    .Where(m => m.Value.CallState != CallState.CallConcluded && m.Value.LastActivitySeen < isDeadIfNotActiveSince)
                    .ToList();

                // The snapshot can be stale. A heartbeat may refresh a call between the query and
                // this update.
                foreach (var staleCall in candidateMeetings)
                {
                    _meetings.AddOrUpdate(
                        staleCall.Key,
                        _ => { return staleCall.Value; },   // NOTE: should never happen since we loop over existing keys, if not found the stale value is added back unchanged
                        (key, existing) =>
                                {
                                    // The check is repeated on the current value, so a call
                                    // refreshed after the snapshot is left alone.
                                    if (existing.CallState != CallState.CallConcluded && existing.LastActivitySeen < isDeadIfNotActiveSince)
                                    {
                                        // LastActivitySeen is not touched, so expiry still counts
                                        // from the last heartbeat.
                                        existing.CallState = CallState.CallConcluded;                      
                                        callsMarkedAsDead.Add(existing);
                                        return existing;
                                    }
                                    return existing;
                                }
                    );


                }

                // Events are raised only after all updates, never from inside the dictionary
                // delegates.
                foreach (var thiscallMarked in callsMarkedAsDead)
                {
                    _logger.JalviviaDebug("Marking call " + thiscallMarked.GatewaycallActivityId + " as dead due to no heartbeat for " + DatetimeStringHelper.TimespantoCompact(_declareDeadWhenNoHeartbeat, true));
                    CallStateChanged?.Invoke(thiscallMarked);
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Failed to mark dead meetings");
            }
        }

        /// <summary>
        /// Removes meetings that haven't been active for longer than the configured timespan.
        /// These are old meetings that are no longer relevant and should be cleaned up.
        /// </summary>
        private void RemoveExpiredMeetings()
        {
            try
            {
                int totalRemoved = 0;
                // Expiry ignores state. With the 12-hour default, a call last heard at 08:00 is
                // dropped at the first sweep after 20:00, and a database-loaded concluded call 12
                // hours after its end time.
                var cutoffTime = DateTimeOffset.UtcNow - _persistForMax;

                var expiredKeys = _meetings
                    .Where(kvp => kvp.Value.LastActivitySeen < cutoffTime)
                    .Select(kvp => kvp.Key)
                    .ToList();

                // Remove meetings from cache
                foreach (var expiredKey in expiredKeys)
                {
                    // False if the key is already gone. An entry refreshed after the snapshot is
                    // still removed; its next heartbeat re-creates it and is announced as a
                    // change.
                    if (_meetings.TryRemove(expiredKey, out _))
                        totalRemoved++;
                }

                if (totalRemoved > 0)
                    _logger.JalviviaDebug($"Removed {totalRemoved} meetings that all has ended/died at least {DatetimeStringHelper.TimespantoCompact(_persistForMax, true)} ago.");
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Failed to remove expired meetings");
            }
        }

        /// <summary>
        /// Disposes the call heartbeat receiver when the service is stopping.
        /// Called in the finally block to ensure cleanup happens even if the service fails.
        /// </summary>
        private void Cleanup()
        {
            // A dispose failure is only logged, so shutdown continues.
            try { _callHeartbeatReceiver?.Dispose(); } catch (Exception ex) { _logger.JalviviaWarning($"Failed with '{ex.Message}' when trying to cleanup CallHeartbeatReceiver."); }
            
        }
        #endregion
    }
}
