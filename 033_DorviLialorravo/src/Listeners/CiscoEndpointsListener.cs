/*
 * Turns XML feedback pushed by configured Cisco endpoints into stored records and status updates.
 * AddFeedbackData parses the payload and matches it to a configured endpoint by serial number. It
 * then routes each piece: people count and presence become sensor records, addresses go to the
 * endpoint repository, and call and microphone events become RawData rows written through RawDAL.
 * Each row is tagged with step "listener" and a nextstep naming the stage that picks it up. Any
 * feedback from an endpoint listed as disconnected marks it online, and that list is shared
 * through the memory cache for up to 60 seconds. Start and Stop drive the subscriber and fetcher
 * together.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.Database.OtherRepositories;
using DorviLia.lorravo.Fetchers;
using DorviLia.lorravo.Helpers;
using DorviLia.lorravo.Models;
using DorviLia.lorravo.Subscribers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Listeners
{
    using Config = DorviLia.lorravo.ConfigManagement.Config;
    public class CiscoEndpointsListener : IListener
    {
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// Cache key for the list of disconnected endpoint IDs built by DisconnectedEndpoints,
        /// despite the key's wording; RecordEndpointIsOn evicts it.
        /// </summary>
        private const string _cacheKeyGetAllStatusValues = "GetAllStatusValues";

        private readonly ILogger<CiscoEndpointsListener> _logger;
        /// <summary>
        /// Writes every RawData row this listener produces; the constructor always assigns it.
        /// </summary>
        private readonly RawDAL? _dal = null;

    

        private readonly IEndpointStatusValuesRepository _endpointStatusValuesRepository;

        private readonly EndpointRepository _endpointRepository;
        private readonly IForceObtpRepository _forceObtpRepository;
       
        /// <summary>
        /// The constructor sets this to a CiscoEndpointsSubscriber, and AddSensorData casts it back
        /// to that type, so assigning any other ISubscriber makes sensor handling throw
        /// InvalidCastException.
        /// </summary>
        public ISubscriber Subscriber { get; set; }


        public IFetcher Fetcher { get; set; }
        private Config _config { get; }

        public bool IsRunning { get; set; }

        public CiscoEndpointsListener(CiscoEndpointsSubscriber subscriber, CiscoEndpointsFetcher fetcher, IConfig<Config> config, RawDAL dal, 
            EndpointRepository endpointRepository,
            IEndpointStatusValuesRepository endpointStatusValuesRepository,
            IForceObtpRepository forceObtpRepository,
            IMemoryCache memoryCache, ILogger<CiscoEndpointsListener> logger)
        {
            Subscriber = subscriber;
            Fetcher = fetcher;
            // The cast requires the injected IConfig<Config> to be a Config instance; any other
            // implementation throws InvalidCastException here.
            _config = (Config)config;
            _dal = dal;
            _endpointRepository = endpointRepository;
            _endpointStatusValuesRepository = endpointStatusValuesRepository;
            _forceObtpRepository = forceObtpRepository;
            _memoryCache = memoryCache;
            _logger = logger;
        }

        /// <summary>
        /// Reads through the cache. On a miss it loads the IDs from the repository and caches them
        /// with a 60-second absolute expiry, so for up to a minute every message is checked against
        /// the same list unless RecordEndpointIsOn evicts it first.
        /// </summary>
        private List<string> DisconnectedEndpoints
        {
            get
            {
                if (!_memoryCache.TryGetValue(_cacheKeyGetAllStatusValues, out List<string> allDisconnectedEndpoints))
                {
                    allDisconnectedEndpoints = _endpointStatusValuesRepository.GetDisconnectedEndpoints();
                    var cacheEntryOptions = new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromSeconds(60));
                    _memoryCache.Set(_cacheKeyGetAllStatusValues, allDisconnectedEndpoints, cacheEntryOptions);
                }
                return allDisconnectedEndpoints;
            }
        }

        /// <summary>
        /// Handles one feedback message. Sensor values, addresses and the online check run for
        /// every message whatever its event type; EventType holds a single value, so at most one of
        /// the four event branches below runs.
        /// </summary>
        public async Task AddFeedbackData(string xml)
        {
            var data = Helpers.Helpers.ParseEndpointFeedbackData(xml);

            // A message without a serial number cannot be tied to an endpoint and is dropped.
            if (String.IsNullOrEmpty(data.SerialNumber)) return;
            // Only endpoints listed in configuration are handled. The serial match ignores case,
            // so "abc1" matches "ABC1", and the first match wins.
            var endpoint = _config.Endpoints.FirstOrDefault(x => string.Equals(x.SerialNumber, data.SerialNumber, StringComparison.OrdinalIgnoreCase));
            if (endpoint == null) return;

            if (data.PeopleCount.HasValue)
            {
                // A count of 0 is still recorded, since only a missing value is skipped.
                await AddSensorData(endpoint, data.PeopleCount.ToString(), "peoplecount", "received");
            }

            if (!String.IsNullOrEmpty(data.PeoplePresence))
            {
                await AddSensorData(endpoint, data.PeoplePresence, "peoplepresence", "received");
            }

            if (!String.IsNullOrEmpty(data.IPv4Address) || !String.IsNullOrEmpty(data.IPv6Address))
            {
                // Address changes are stored only for endpoints configured to track them.
                if (endpoint.TrackIpAddressChanges)
                {
                    await AddIpAddress(endpoint, data.IPv4Address, data.IPv6Address);
                }
            }

            // Any message from an endpoint in the disconnected list leads to it being marked
            // online.
            if (DisconnectedEndpoints.Any(e => e == endpoint.UniqueId))
            {
                await RecordEndpointIsOn(endpoint);
            }

            if (data.EventType == EndpointsFeedbackData.FeedbackDataEventType.CallDisconnect)
            {
                await AddCallDisconnect(endpoint, data.RawEventData, data.CallId);
            }

            if(data.EventType == EndpointsFeedbackData.FeedbackDataEventType.MicrophoneMuteChanged)
            {
                await AddMicrophonesMuteChange(endpoint, data.RawEventData);
            }

                if (data.EventType == EndpointsFeedbackData.FeedbackDataEventType.CallUnanswered)
            {
                await AddCallUnanswered(endpoint, data.RawEventData, data.CallId);
            }

            if (data.EventType == EndpointsFeedbackData.FeedbackDataEventType.CallConnected)
            {
                await AddCallConnected(endpoint, data.RawEventData, data.CallId);
            }
        }

        private async Task RecordEndpointIsOn(CoreEndpointResponse endpoint)
        {
            // Repeats the membership test itself, so it does nothing for an endpoint that is not
            // in the current list.
            if (DisconnectedEndpoints.Any(e => e == endpoint.UniqueId))
            {
                await _forceObtpRepository.SaveAlias(endpoint.RoomAddress);
                await _endpointStatusValuesRepository.SetEndpointOnline(endpoint.UniqueId);
                // Evicting after the status change makes the next DisconnectedEndpoints read
                // reload from the repository instead of serving the old copy for up to 60 seconds.
                _memoryCache.Remove(_cacheKeyGetAllStatusValues);
            }
        }

        private async Task AddMicrophonesMuteChange(CoreEndpointResponse endpoint, string rawData)
        {
            // Wraps the raw event with the endpoint serial number and a UTC EventDate before it is
            // serialized to JSON.
            EndpointUniqueRawData endpointUniqueRawData = new()
            {
                EndpointSerialNumber = endpoint.SerialNumber,
                RawEventData = rawData,
            };

            // The providedid holds the serial and a UTC time to the millisecond, so two mute
            // changes from one endpoint share an id only if they fall in the same millisecond.
            RawData rd = new RawData()
            {
                rawdata = JsonConvert.SerializeObject(endpointUniqueRawData),
                eventkind = RawData.EventKind.Live,
                providerkind = RawData.ProviderKind.CiscoEndpoint,
                step = "listener",
                nextstep = "microphoneenrich",
                eventsubtype = "microphonemute",
                source = endpoint.RoomAddress + "_" + endpoint.SerialNumber,
                providedid = endpoint.SerialNumber + "_" + System.DateTime.UtcNow.ToString("MM-dd-yyyy-HH-mm-ss-fff")
            };
            await _dal.SaveRawData(rd);
        }


        /// <summary>
        /// Parks the unanswered-call event with nextstep "waiting" instead of sending it to
        /// enrichment.
        /// </summary>
        private async Task AddCallUnanswered(CoreEndpointResponse endpoint, string rawData, string callId)
        {

            EndpointUniqueRawData endpointUniqueRawData = new()
            {
                EndpointSerialNumber = endpoint.SerialNumber
            };
            endpointUniqueRawData.RawEventData = rawData;

            // The providedid uses only the UTC day, so the same call ID from the same endpoint on
            // one UTC day always yields the same providedid.
            RawData rd = new RawData()
            {
                rawdata = JsonConvert.SerializeObject(endpointUniqueRawData),
                eventkind = RawData.EventKind.Live,
                providerkind = RawData.ProviderKind.CiscoEndpoint,
                step = "listener",
                nextstep = "waiting",
                eventsubtype = "callunanswered",
                providedid = endpoint.SerialNumber + "_" + callId + "_" + System.DateTime.UtcNow.ToString("MM-dd-yyyy"),
                source = endpoint.RoomAddress + "_" + endpoint.SerialNumber
            };
            await _dal.SaveRawData(rd);
        }

        /// <summary>
        /// Same record shape as AddCallUnanswered but routed to "enrich". Its providedid again
        /// carries only the UTC day.
        /// </summary>
        private async Task AddCallConnected(CoreEndpointResponse endpoint, string rawData, string callId)
        {
            EndpointUniqueRawData endpointUniqueRawData = new()
            {
                EndpointSerialNumber = endpoint.SerialNumber
            };
            endpointUniqueRawData.RawEventData = rawData;

            RawData rd = new RawData()
            {
                rawdata = JsonConvert.SerializeObject(endpointUniqueRawData),
                eventkind = RawData.EventKind.Live,
                providerkind = RawData.ProviderKind.CiscoEndpoint,
                step = "listener",
                nextstep = "enrich",
                eventsubtype = "callconnected",
                providedid = endpoint.SerialNumber + "_" + callId + "_" + System.DateTime.UtcNow.ToString("MM-dd-yyyy"),
                source = endpoint.RoomAddress + "_" + endpoint.SerialNumber
            };
            await _dal.SaveRawData(rd);
        }

        private async Task AddCallDisconnect(CoreEndpointResponse endpoint, string rawData, string callId)
        {
            // Unlike the other call events, this stores the raw payload unwrapped, as an
            // EndpointCDR. Its providedid holds the call ID and a millisecond UTC timestamp but no
            // serial number, so the endpoint appears only in source.
            RawData rd = new RawData()
            {
                rawdata = rawData,
                eventkind = RawData.EventKind.EndpointCDR, 
                providerkind = RawData.ProviderKind.CiscoEndpoint,
                step = "listener",
                nextstep = "enrich",
                eventsubtype = "calldisconnect",
                source = endpoint.RoomAddress + "_" + endpoint.SerialNumber,
                providedid = callId + "_" + System.DateTime.UtcNow.ToString("MM-dd-yyyy-HH-mm-ss-fff")
            };
            await _dal.SaveRawData(rd);
        }


        private async Task AddIpAddress(CoreEndpointResponse endpoint, string ipv4Address, string ipv6Address)
        {
            // SaveIpAddress reports whether the stored addresses changed, so the debug line is
            // written only on an actual update.
            var iHaveUpdated = await _endpointRepository.SaveIpAddress(endpoint.UniqueId, ipv4Address, ipv6Address);
            if (iHaveUpdated)
            {
                _logger.JalviviaDebug($"Got new ip {ipv4Address} {ipv6Address} from {endpoint.RoomAddress}");
            }
        }

        /// <summary>
        /// Records one sensor reading; AddFeedbackData calls it with "peoplecount" or
        /// "peoplepresence" as sensortype and "received" as valuekind.
        /// </summary>
        private async Task AddSensorData(CoreEndpointResponse endpoint, string value, string sensortype,
  string valuekind)
        {

            // Logs the reading, then stamps this room's LastDataReceived entry with the current
            // UTC time; the cast needs Subscriber to still be a CiscoEndpointsSubscriber.
            _logger.JalviviaDebug($"Got {sensortype} {value} from {endpoint.RoomAddress}");

            ((CiscoEndpointsSubscriber)Subscriber).LastDataReceived[endpoint.RoomAddress] = DateTime.UtcNow;

            var sensor = new SensorData(endpoint.SerialNumber, DateTime.UtcNow, sensortype, value,
                 valuekind, endpoint.RoomAddress);

            // The providedid joins the sensor ID with the reading time to the millisecond, and
            // nextstep sends the row to the "dbscheduledmeeting" stage.
            RawData rd = new RawData()
            {
                rawdata = JsonConvert.SerializeObject(sensor),
                eventkind = RawData.EventKind.EndpointSensorData,
                providerkind = RawData.ProviderKind.CiscoEndpoint,
                step = "listener",
                nextstep = "dbscheduledmeeting",
                eventsubtype = "peoplecount",
                source = endpoint.RoomAddress + "_" + endpoint.SerialNumber,
                providedid = sensor.SensorId + "_" + sensor.SensorTime.ToString("MM-dd-yyyy-HH-mm-ss-fff")
            };
            await _dal.SaveRawData(rd);
        }



        /// <summary>
        /// Starts the subscriber before the fetcher. IsRunning is set only after both calls return,
        /// so a failure in either leaves it false.
        /// </summary>
        public async Task Start()
        {
            await Subscriber.Start();
            await Fetcher.Start();
            _logger.JalviviaInformation("Cisco end-points listener is started ...");
            IsRunning = true;
        }

        public async Task Stop()
        {
            // Stopping a listener that is not running does nothing.
            if(!IsRunning) return;
            await Subscriber.Stop();
            await Fetcher.Stop();
            _logger.JalviviaInformation("Cisco end-points listener is stopped ...");
            IsRunning = false;
        }
    }
}
