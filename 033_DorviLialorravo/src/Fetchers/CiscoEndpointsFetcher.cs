/*
 * Polls Cisco endpoints for people counts and enriches stored raw Cisco records, using two
 * background loops. One loop wakes every ten seconds and polls configured people-counting
 * endpoints that have not pushed data within a time window, saving each count as a raw sensor
 * record whose next step is "dbscheduledmeeting". The other loop repeatedly reads pending raw
 * records (microphone mute, call connect, call disconnect, and sensor data linked to a scheduled
 * meeting id), saves an enriched copy of each with next step "none", and then changes the
 * completion status of records with that provided id. Both loops sleep on one shared
 * AutoResetEvent and stop through their own flags. They also share a per-room last-data timestamp
 * dictionary with the subscriber.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.Database.OtherRepositories;
using DorviLia.lorravo.Helpers;
using DorviLia.lorravo.Models;
using DorviLia.lorravo.Subscribers;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace DorviLia.lorravo.Fetchers
{
    using Config = DorviLia.lorravo.ConfigManagement.Config;
    public class CiscoEndpointsFetcher : IFetcher, IDisposable
    {
        private RawDAL _dal;
        private readonly EndpointRepository _endpointRepository;
        private readonly ICiscoEndpointClient _ciscoEndpointClient;
        private readonly ILogger<CiscoEndpointsFetcher> _logger;

        private Config Config { get; }
        public bool IsRunning { get; set; }
        private CiscoEndpointsSubscriber CiscoEndpointsSubscriber { get; set; }
        private readonly TimeSpan FetchWhenNoDataReceivedFor = TimeSpan.FromMinutes(10);    // Fetching will be skipped if we have received data from the endpoint recently
        private Thread InCaseOfNeedFetchingThread { get; set; }
        private bool StopInCaseOfNeedFetchingThread { get; set; }
        private Thread AdditionalDataFetchingThread { get; set; }
        private bool StopAdditionalDataFetchingThread { get; set; }
        /// <summary>
        /// Serves as an interruptible sleep for both loops. Because it auto-resets, a single Set
        /// would wake only one of the two waiting threads.
        /// </summary>
        private readonly AutoResetEvent _stopThreadEvent = new AutoResetEvent(false);
        private readonly TimeSpan FetchAdditionalDataInterval = TimeSpan.FromSeconds(5);     // Interval for workers to fetch additional data

        public CiscoEndpointsFetcher(RawDAL dal, IConfig<Config> config, CiscoEndpointsSubscriber ciscoEndpointsSubscriber, EndpointRepository endpointRepository,
            ICiscoEndpointClient ciscoEndpointClient, ILogger<CiscoEndpointsFetcher> logger)
        {
            _dal = dal;
            Config = (Config)config;
            CiscoEndpointsSubscriber = ciscoEndpointsSubscriber;
            _endpointRepository = endpointRepository;
            _ciscoEndpointClient = ciscoEndpointClient;
            _logger = logger;

            // Only a window strictly between 0 and 10 minutes replaces the 10-minute default. For
            // example, 5 gives a 5-minute window, while 0, 10 or 30 keep 10 minutes.
            if (Config.UnbookConditionPeopleCountWindowMinutes > 0 && Config.UnbookConditionPeopleCountWindowMinutes < 10)
            {
                FetchWhenNoDataReceivedFor = TimeSpan.FromMinutes(Config.UnbookConditionPeopleCountWindowMinutes);
            }
        }

        /// <summary>
        /// Only endpoints with a room address are handled, since the room address keys the shared
        /// LastDataReceived dictionary. Any exception is logged here, so a failing endpoint does
        /// not stop the caller's loop over the other endpoints.
        /// </summary>
        internal async System.Threading.Tasks.Task PollDataIfNeeded(CoreEndpointResponse endpoint)
        {
            // Poll data from endpoints that haven't sent any data recently
            try
            {
                if (!String.IsNullOrEmpty(endpoint.RoomAddress))
                {
                    // Skip polling for endpoints that have sent data to us recently
                    if (CiscoEndpointsSubscriber.LastDataReceived.TryGetValue(endpoint.RoomAddress, out var lastDataReceived))
                    {
                        // The endpoint is skipped while the last data time plus the window is
                        // still at or after now. With a 10-minute window, data at 12:00 and a
                        // check at 12:05 gives 12:10 ≥ 12:05, so no poll happens.
                        if (lastDataReceived.Add(FetchWhenNoDataReceivedFor) >= DateTime.UtcNow)
                        {
                            return;
                        }
                    }
                    // Consume timeslot
                    CiscoEndpointsSubscriber.LastDataReceived[endpoint.RoomAddress] = DateTime.UtcNow;

                    // Skip Webex registered devices based on XAPIs
                    if (!String.IsNullOrEmpty(endpoint.WebexDeviceId) && endpoint.EndpointType == 6)
                    {
                        return;
                    }

                    // PollForData is called synchronously. A null result, or a null PeopleCount,
                    // saves nothing.
                    var pollData = _ciscoEndpointClient.PollForData(endpoint);
                    if (pollData != null && pollData.PeopleCount != null)
                    {
                        await AddEndpointSensorData(endpoint, pollData.PeopleCount.Value.ToString(), "peoplecount", "polled");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "Cisco Polling", null, nameof(FetchingInCaseOfNeedWorker));
            }
        }

        /// <summary>
        /// Refreshes the room's last-data time, then stores the reading as raw data. Its step is
        /// "listener" and its next step is "dbscheduledmeeting", which is the string
        /// decorateDbScheduledMeeting later queries with.
        /// </summary>
        private async System.Threading.Tasks.Task AddEndpointSensorData(CoreEndpointResponse endpoint, string value, string sensortype, string valuekind)
        {
            _logger.JalviviaDebug($"Got {sensortype} {value} from {endpoint.RoomAddress}");

            CiscoEndpointsSubscriber.LastDataReceived[endpoint.RoomAddress] = DateTime.UtcNow;

            SensorData sensorData = new SensorData(endpoint.SerialNumber, DateTime.UtcNow, sensortype, value, valuekind, endpoint.RoomAddress);
            // The provided id joins the sensor id to the sensor time in MM-dd-yyyy-HH-mm-ss-fff
            // format. Two readings from one sensor get distinct ids unless they fall in the same
            // millisecond.
            RawData rawDataAgain = new RawData { rawdata = JsonConvert.SerializeObject(sensorData), eventkind = RawData.EventKind.EndpointSensorData, providerkind = RawData.ProviderKind.CiscoEndpoint, step = "listener", nextstep = "dbscheduledmeeting", eventsubtype = sensortype, providedid = sensorData.SensorId + "_" + sensorData.SensorTime.ToString("MM-dd-yyyy-HH-mm-ss-fff"), source = endpoint.RoomAddress + "_" + endpoint.SerialNumber };
            await _dal.SaveRawData(rawDataAgain);
        }

        /// <summary>
        /// Each pass waits up to ten seconds, then checks the stop flag so that Stop ends the loop
        /// without another poll. It then polls the enabled, type "1", people-count-tracking
        /// endpoints one after another, blocking on each.
        /// </summary>
        private void FetchingInCaseOfNeedWorker()
        {
            while (!StopInCaseOfNeedFetchingThread)
            {
                try
                {
                    _stopThreadEvent.WaitOne(TimeSpan.FromSeconds(10));
                    if (StopInCaseOfNeedFetchingThread)
                        break;

                    foreach (var endpoint in Config.Endpoints.Where(e => e.Enabled && e.Type == "1" && e.PeopleCountTracking))
                    {
                        PollDataIfNeeded(endpoint).GetAwaiter().GetResult();
                    }
                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, "Cisco Polling", null, nameof(FetchingInCaseOfNeedWorker));
                }
            }
        }

        /// <summary>
        /// Because this method is async void, the thread created in Start returns at the first
        /// await that does not complete synchronously. The loop then carries on as continuations on
        /// thread-pool threads.
        /// </summary>
        private async void FetchingAdditionalData()
        {
            while (!StopAdditionalDataFetchingThread)
            {
                try
                {
                    if (StopAdditionalDataFetchingThread)
                        break;
                    // A missing endpoint list throws into the catch below. This skips the WaitOne
                    // at the end of the try, so the next pass starts at once.
                    if(Config.Endpoints==null)
                    {
                        throw new Exception("No endpoints in config");
                    }
                    _logger.JalviviaDebug($"Number of endpoints {Config?.Endpoints?.Count}", null, nameof(FetchingAdditionalData));

                    var rawCallsMicrophone = await _dal.GetRawData(RawData.EventKind.Live, "microphoneenrich", RawData.ProviderKind.CiscoEndpoint);
                    if (rawCallsMicrophone != null)
                    {
                        foreach (var rawCall in rawCallsMicrophone)
                        {
                            CiscoEndpointMicrophoneMuteData enrichMicrophone = new CiscoEndpointMicrophoneMuteData(rawCall.rawdata, Config.Endpoints, _logger);
                            RawData enrichedRawData = new RawData { rawdata = JsonConvert.SerializeObject(enrichMicrophone), eventkind = RawData.EventKind.Live, providerkind = RawData.ProviderKind.CiscoEndpoint, step = "microphoneenrich", nextstep = "none", eventsubtype = "microphonemute", providedid = rawCall.providedid, source = rawCall.source };
                            await _dal.SaveRawData(enrichedRawData);
                            await _dal.ChangeDataCompleteStatusByprovidedid(RawData.ProviderKind.CiscoEndpoint, enrichedRawData.providedid);

                        }
                    }

                    // Connected calls ("enrich") are paired with waiting calls ("waiting") by
                    // provided id. Only connected calls that have a waiting match are enriched,
                    // and the first match wins if several share an id.
                    var rawCallsConnected = await _dal.GetRawData(RawData.EventKind.Live, "enrich", RawData.ProviderKind.CiscoEndpoint);
                    var rawCallsUnanswered = await _dal.GetRawData(RawData.EventKind.Live, "waiting", RawData.ProviderKind.CiscoEndpoint);
                    foreach (var rawCall in rawCallsConnected)
                        if (rawCallsUnanswered.Any(c => c.providedid == rawCall.providedid))
                        {
                            var rawCallunanswered = rawCallsUnanswered.First(c => c.providedid == rawCall.providedid);
                            // The enriched record takes its payload from the waiting record but
                            // its time from when the connected record was added, converted to UTC.
                            CiscoEndpointCallConnectData enrichCall = new CiscoEndpointCallConnectData(rawCallunanswered.rawdata, Config.Endpoints, rawCall.added.ToUniversalTime(), _logger);
                            RawData enrichedRawData = new RawData { rawdata = JsonConvert.SerializeObject(enrichCall), eventkind = RawData.EventKind.Live, providerkind = RawData.ProviderKind.CiscoEndpoint, step = "enrich", nextstep = "none", eventsubtype = "callconnected", providedid = rawCallunanswered.providedid, source = rawCallunanswered.source };
                            await _dal.SaveRawData(enrichedRawData);
                            await _dal.ChangeDataCompleteStatusByprovidedid(RawData.ProviderKind.CiscoEndpoint, enrichedRawData.providedid);
                            _logger.JalviviaDebug($"enrich calldisconnect");
                        }

                    var rawCalls = await _dal.GetRawData(RawData.EventKind.EndpointCDR, "enrich", RawData.ProviderKind.CiscoEndpoint);
                    foreach (var rawCall in rawCalls)
                    {
                        // Disconnect records are enriched from their own payload, using the time
                        // they were added converted to UTC.
                        CiscoEndpointCallDisconnectData enrichCall = new CiscoEndpointCallDisconnectData(rawCall.rawdata, rawCall.added.ToUniversalTime(), Config.Endpoints, _logger);
                        RawData enrichedRawData = new RawData { rawdata = JsonConvert.SerializeObject(enrichCall), eventkind = RawData.EventKind.EndpointCDR, providerkind = RawData.ProviderKind.CiscoEndpoint, step = "enrich", nextstep = "none", eventsubtype = "calldisconnect", providedid = rawCall.providedid, source = rawCall.source };
                        await _dal.SaveRawData(enrichedRawData);
                        await _dal.ChangeDataCompleteStatusByprovidedid(RawData.ProviderKind.CiscoEndpoint, enrichedRawData.providedid);
                        _logger.JalviviaDebug($"enrich calldisconnect");
                    }
                    // Runs in the same pass, so a failure there also skips the wait and is logged
                    // by the catch below.
                    await decorateDbScheduledMeeting();

                    _stopThreadEvent.WaitOne(FetchAdditionalDataInterval);
                }
                catch (Exception e)
                {
                    _logger.JalviviaError($"Couldn't fetch additional data {e}", null, nameof(FetchingAdditionalData));
                }
            }
        }
        /// <summary>
        /// Wraps each pending sensor record with its scheduled meeting id and saves it with next
        /// step "none". The new source is the calendar id and sensor id joined by an underscore.
        /// The provided id is kept from the input record so that the completion status change
        /// applies to it.
        /// </summary>
        private async System.Threading.Tasks.Task decorateDbScheduledMeeting()
        {
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            _logger.JalviviaDebug($"decorateDbScheduledMeeting");
            stopwatch.Start();
            var calls = await _dal.GetMeetingswithId(RawData.EventKind.EndpointSensorData, "dbscheduledmeeting", RawData.ProviderKind.CiscoEndpoint);
            _logger.JalviviaDebug($"Number of endpoints for dbscheduledmeeting: {calls?.Count}", null, nameof(decorateDbScheduledMeeting));
            foreach (var call in calls)
            {
                SensorData sensorData = JsonConvert.DeserializeObject<SensorData>(call.rawdata);
                SensorDataExtended sensorDataExtended = new SensorDataExtended(sensorData.SensorId, sensorData.SensorTime, sensorData.SensorType, sensorData.Value, sensorData.ValueKind, sensorData.CalendarId, call.scheduledmeetingid);
                RawData rawDataAgain = new RawData { rawdata = JsonConvert.SerializeObject(sensorDataExtended), eventkind = RawData.EventKind.EndpointSensorData, providerkind = RawData.ProviderKind.CiscoEndpoint, step = "dbscheduledmeeting", nextstep = "none", eventsubtype = sensorData.SensorType, providedid = call.providedid, source = sensorDataExtended.CalendarId + "_" + sensorDataExtended.SensorId };
                await _dal.SaveRawData(rawDataAgain);
                await _dal.ChangeDataCompleteStatusByprovidedid(RawData.ProviderKind.CiscoEndpoint, rawDataAgain.providedid);
            }
            stopwatch.Stop();
            _logger.JalviviaDebug($"Time elapsed: Randy CiscoendpointFetcher decorateDbScheduledMeeting: {stopwatch.Elapsed:mm\\:ss\\.ff}", null, nameof(decorateDbScheduledMeeting));
        }
        /// <summary>
        /// Resets both stop flags before starting the threads. Without the reset, a Start after
        /// Stop would see true and leave each loop at once. The returned task is already completed.
        /// </summary>
        public System.Threading.Tasks.Task Start()
        {
            InCaseOfNeedFetchingThread = new Thread(FetchingInCaseOfNeedWorker);
            InCaseOfNeedFetchingThread.Name = "Cisco Endpoints fetcher Thread";
            AdditionalDataFetchingThread = new Thread(FetchingAdditionalData);
            AdditionalDataFetchingThread.Name = "Cisco Endpoints additional data fetcher Thread";

            StopInCaseOfNeedFetchingThread = false;
            InCaseOfNeedFetchingThread.Start();
            StopAdditionalDataFetchingThread = false;
            AdditionalDataFetchingThread.Start();

            _logger.JalviviaInformation("Cisco end-points fetcher is started");
            IsRunning = true;
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Sets each flag and then waits at most five seconds per thread. Stop does not signal the
        /// event, so the polling loop notices the flag only when its ten-second wait times out.
        /// </summary>
        public System.Threading.Tasks.Task Stop()
        {
            StopInCaseOfNeedFetchingThread = true;
            InCaseOfNeedFetchingThread?.Join(TimeSpan.FromSeconds(5));
            StopAdditionalDataFetchingThread = true;
            AdditionalDataFetchingThread?.Join(TimeSpan.FromSeconds(5));

            _logger.JalviviaInformation("Cisco endpoints fetcher is stopped");
            IsRunning = false;
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Only flushes the data layer; it neither stops the threads nor disposes the event.
        /// </summary>
        public void Dispose()
        {
            _dal.Flush();
        }
    }
}
