/*
 * Collects call event messages from RabbitMQ in memory, grouped by call ID, and exports them
 * either as copied lists or as one CSV file per call. Start must run first. It opens the channel,
 * declares the exchange and queue, and registers a handler that appends each event to its call's
 * list. The other public methods read or prune that shared map while deliveries keep arriving.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using System.Collections.Concurrent;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent
{
    public class CallEventCsvReceiver : IDisposable
    {
        private readonly ILogger<CallEventCsvReceiver> _logger;
        private readonly IRabbitClient _rabbitClient;
        private IChannel _channel;
        /// <summary>
        /// Holds each call's events in arrival order. The lists are plain List instances, so
        /// changes to them and copies of them go through _lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<CallEvent>> _callIdToEvent = new();
        private readonly object _lock = new();

        public CallEventCsvReceiver(IRabbitClient rabbitClient, ILogger<CallEventCsvReceiver> logger)
        {
            _rabbitClient = rabbitClient;
            _logger = logger;
        }

        public async Task Start()
        {
            await StartCallEventReceiver();
        }

        public List<List<CallEvent>> GetCallEvents()
        {
            var result = new List<List<CallEvent>>();
            // Keys are snapshotted first and each list is copied under the lock, so later
            // deliveries never alter the lists the caller holds.
            var callIds = _callIdToEvent.Keys.ToList();

            foreach (var callId in callIds)
            {
                lock (_lock)
                {
                    result.Add(_callIdToEvent[callId].ToList());
                }
            }
            return result;
        }

        public void RemoveCallEvents(string callId)
        {
            _callIdToEvent.TryRemove(callId, out _);
        }

        public void WriteCallEventsToCsvFile(string path)
        {
            var callIds = _callIdToEvent.Keys.ToList();
            // An empty or null path means the current directory. The appended separator makes the
            // prefix check compare whole directory names, so the base "/data/out/" does not match
            // "/data/outside/a.csv".
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!Path.EndsInDirectorySeparator(basePath))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            foreach (var callId in callIds)
            {
                var filename = callId + ".csv";
                // A call ID such as "../x" resolves outside the target directory, and the check
                // below skips it.
                var filePath = Path.GetFullPath(Path.Combine(path, filename));
                if (!filePath.StartsWith(basePath, StringComparison.Ordinal))
                {
                    _logger.JalviviaWarning($"Skipping call events of call ID '{callId}' because its file name leaves the target directory.");
                    continue;
                }
                var callEvents = _callIdToEvent[callId];
                var followUpDatetime = callEvents.Select(callEvent =>
                    DateTimeOffset.FromUnixTimeMilliseconds(callEvent.Timestamp).DateTime).ToList();
                // Offsets run from the earliest timestamp, not the first one listed, so none is
                // negative. Timestamps 1000, 1250 and 1100 give rows 0, 250 and 100.
                var startTime = followUpDatetime.Min();
                using (StreamWriter sw = new StreamWriter(filePath))
                {
                    sw.WriteLine("Event,TimeSinceFirstEvent(ms)");
                    for (var i = 0; i < followUpDatetime.Count; i++)
                    {
                        var timeDifference = followUpDatetime[i] - startTime;
                        var timeDifferenceInMilliSeconds = timeDifference.TotalMilliseconds;
                        sw.WriteLine($"{callEvents[i].CallEventId},{timeDifferenceInMilliSeconds}");
                    }
                }
            }
        }

        private async Task StartCallEventReceiver()
        {
            _logger.JalviviaInformation($"Starting call event receiver");
            // The channel and exchange are set up once. A second Start reuses them but declares
            // another queue and adds another consumer.
            if (_channel == null)
            {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareCallEventExchange(_channel);
            }
            var declareResult = await QueueHelper.CreateCallEventQueue(_channel);
            AsyncEventingBasicConsumer consumer = new AsyncEventingBasicConsumer(_channel);
            consumer.ReceivedAsync += async (object sender, BasicDeliverEventArgs eventArgs) => {
                var message = await _rabbitClient.ParseReceivedMessageAndSendAck<CallEvent>(_channel, eventArgs);
                var message_content = message.Content;
                lock (_lock)
                {
                    // The lookup and the insert share one lock, so two simultaneous first events
                    // for a call cannot each create a list and lose one of them.
                    if (!_callIdToEvent.TryGetValue(message_content.CallId, out var callEvents))
                    {
                        _callIdToEvent[message_content.CallId] = [message_content];
                    }
                    else
                    {
                        callEvents.Add(message_content);
                    }
                }
                _logger.JalviviaDebug($"Got call event - Call ID: {message_content.CallId} | CallEventId: {message_content.CallEventId} | Timestamp: {message_content.Timestamp}");
            };
            await _channel.BasicConsumeAsync(declareResult.QueueName, true, consumer);
        }

        public void Dispose()
        {
            _channel?.Dispose();
        }
    }
}
