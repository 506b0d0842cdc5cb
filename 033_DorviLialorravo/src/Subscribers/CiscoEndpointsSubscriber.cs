/*
 * Keeps HTTP feedback registrations on video endpoints pointed at this appliance's /event URL.
 * Start launches a thread that wakes every 120 seconds and takes the configured endpoints whose
 * Type is "1". It skips those listed as disconnected, and at most once per 20 minutes per IP
 * address reads the endpoint's feedback slot. It rewrites that slot when the slot is missing,
 * failed, aimed at another URL or lacking a required expression. Webex-routed endpoints go through
 * the Webex command API and the others go directly over HTTP(S). Stop sets a flag that the loop
 * checks around each wait.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.Webex;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database.OtherRepositories;
using DorviLia.lorravo.Helpers;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System;
using DorviLia.lorravo.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Subscribers
{
    using Config = DorviLia.lorravo.ConfigManagement.Config;
    public class CiscoEndpointsSubscriber : ISubscriber, IDisposable
    {
        private readonly ILogger<CiscoEndpointsSubscriber> _logger;
        private readonly Config _config;
        /// <summary>
        /// The worker blocks on this event for up to SubscriptionWorkerIntervalSeconds per pass;
        /// being auto-reset, one signal releases a single wait and then rearms.
        /// </summary>
        private readonly AutoResetEvent StopThreadEvent = new AutoResetEvent(false);
        private readonly IEndpointStatusValuesRepository _endpointStatusValuesRepository;
        private readonly IMemoryCache _memoryCache;

        /// <summary>
        /// Cache key under which the disconnected endpoint id list is kept for 60 seconds.
        /// </summary>
        private const string _cacheKeyGetAllStatusValues = "GetAllStatusValues";
        private EndpointRepository EndpointRepository { get; }
        private readonly WebexCommandWrapper _webexCommandWrapper;

        public bool IsRunning;

        private Thread SubscriberThread { get; set; }
        public ConcurrentDictionary<string, DateTime> LastDataReceived = new ConcurrentDictionary<string, DateTime>( StringComparer.OrdinalIgnoreCase );
        /// <summary>
        /// Time of the last validation per endpoint IP address, compared case-insensitively; the
        /// entry is written before validation runs.
        /// </summary>
        public ConcurrentDictionary<string, DateTime> LastHttpFeedbackValidation = new ConcurrentDictionary<string, DateTime>( StringComparer.OrdinalIgnoreCase );
        /// <summary>
        /// Minimum gap between two validations of the same IP address.
        /// </summary>
        private readonly TimeSpan ValidateHttpFeedbackInterval = TimeSpan.FromMinutes( 20 );

        private readonly int SubscriptionWorkerIntervalSeconds = 120;

        private const string _diagnosticsExpression = "/Status/Diagnostics";
        private const string _peopleCountExpression = "/Status/RoomAnalytics/PeopleCount";
        private const string _ipv4Expression = "/Status/Network/IPv4/Address";
        private const string _ipv6Expression = "/Status/Network/IPv6/Address";
        private const string _callDisconnectExpression = "/Event/CallDisconnect";
        private const string _callUnansweredExpression = "/Status/Call[AnswerState='Unanswered']";
        private const string _callConnectedExpression = "/Status/Call[Status='Connected']";
        private const string _microphonesMuteExpression = "/Status/Audio/Microphones/Mute";

        /// <summary>
        /// Loop condition for the worker; Start clears it, Stop sets it, and the worker reads it
        /// before and after each wait.
        /// </summary>
        private bool _stopSubscriptionWorker;

        public CiscoEndpointsSubscriber( IConfig<Config> config, EndpointRepository endpointRepository, WebexCommandWrapper webexCommandWrapper, IEndpointStatusValuesRepository endpointStatusValuesRepository, IMemoryCache memoryCache, ILogger<CiscoEndpointsSubscriber> logger )
        {
            _config = (Config)config;
            EndpointRepository = endpointRepository;
            _endpointStatusValuesRepository = endpointStatusValuesRepository;
            _webexCommandWrapper = webexCommandWrapper;
            _memoryCache = memoryCache;
            _logger = logger;
        }

        /// <summary>
        /// Queries the repository at most once per 60 seconds; within that window every caller gets
        /// the cached list, so an endpoint that reconnects can still be skipped for up to a minute.
        /// </summary>
        private List<string> DisconnectedEndpoints
        {
            get
            {
                if (!_memoryCache.TryGetValue( _cacheKeyGetAllStatusValues, out List<string> result ) )
                {
                    result = _endpointStatusValuesRepository.GetDisconnectedEndpoints();

                    var cacheEntryOptions = new MemoryCacheEntryOptions()
                        .SetAbsoluteExpiration( TimeSpan.FromSeconds( 60 ) );
                    _memoryCache.Set( _cacheKeyGetAllStatusValues, result, cacheEntryOptions );
                }

                return result;
            }
        }

        private bool EndpointIsOffline( string videosystemId )
        {
            // Exact, case-sensitive match against the cached ids.
            return DisconnectedEndpoints.Any( v => v == videosystemId );
        }

        /// <summary>
        ///     Gets the URI for the application's public facing URL.
        /// </summary>
        /// <returns>The public facing URL for the application.</returns>
        private string GetExternalUrl()
        {
            var myIp = _config.ApplianceIpAddress;

            if ( string.IsNullOrEmpty( myIp ) )
            {
                var ip = NetworkHelper.GetMyIpAddress();

                if ( string.IsNullOrEmpty( ip ) )
                {
                    throw new Exception( "Invalid ip address " + ip );
                }

                myIp = ip;
            }

            return $@"https://{NetworkHelper.WrapIPv6Address( myIp )}/event";
        }

        private void SubscribingWorker()
        {
            while ( !_stopSubscriptionWorker )
            {
                try
                {
                    // Because the wait comes first, the first pass runs one full interval (120
                    // seconds) after Start; the flag is checked again afterwards so a Stop during
                    // the wait skips the pass.
                    StopThreadEvent.WaitOne( TimeSpan.FromSeconds( SubscriptionWorkerIntervalSeconds ) );

                    if ( _stopSubscriptionWorker )
                    {
                        break;
                    }

                    // The endpoint list is read from config again on every pass.
                    var peopleCountingSensors = _config.Endpoints.Where( e => e.Type == "1" );
                    foreach ( var sensor in peopleCountingSensors )
                    {
                        ValidateHttpFeedbackIfNeeded( sensor );
                    }
                }
                catch ( Exception ex )
                {
                    // An exception from a pass is logged and the loop continues with the next
                    // wait.
                    _logger.JalviviaError( ex, "Cisco Polling" );
                }
            }
        }

        private async Task ValidateHttpFeedbackSettings( CoreEndpointResponse endpoint )
        {
            try
            {
                // Webex routing needs both a WebexDeviceId and EndpointType 6; any other endpoint
                // goes through the direct HTTP API even if it has a device id.
                bool isWebexEndpoint = !string.IsNullOrEmpty( endpoint.WebexDeviceId ) && endpoint.EndpointType == 6;

                // fetch current http feedback settings
                HttpFeedback existingHttpFeedback = null;
                string endpointAddress = string.Empty;
                var FeedbackSlot = _config.CiscoHttpFeedbackSlot;
                var externalUrl = GetExternalUrl();
                var CiscoEndpointHttpFeedbackApi = new CiscoEndpointHttpFeedbackApi( Helpers.Helpers.CreateWebProxyForVideoSystems( _config ), 100 );

                WebexCommands WebexCommands = null;
                // WebexCommands stays null when the integration is disabled; the Webex branch
                // below returns before using it in that case.
                if ( _config.WebexConnection.Enabled )
                {
                    WebexCommands = _webexCommandWrapper.webexCommands;
                }

                if ( isWebexEndpoint )
                {
                    if ( !_config.WebexConnection.Enabled )
                    {
                        _logger.JalviviaError( "Attempt to validate Webex HttpFeedbackSlots but no active Webex API Integration" );
                        return;
                    }

                    // get webex httpfeedback
                    var existingHttpFeedbackResult = await WebexCommands.GetHttpFeedbackSlots( endpoint.WebexDeviceId );
                    var webexHttpFeedbackResult = existingHttpFeedbackResult;

                    // A null reply ends validation quietly. A reply without the configured slot
                    // leaves existingHttpFeedback null, which later forces a fresh registration.
                    if ( webexHttpFeedbackResult == null )
                    {
                        return;
                    }

                    if ( webexHttpFeedbackResult.result?.HttpFeedback != null && webexHttpFeedbackResult.result.HttpFeedback.Any( x => x.id == FeedbackSlot ) )
                    {
                        var webexHttpFeedback = webexHttpFeedbackResult.result.HttpFeedback.First( x => x.id == FeedbackSlot );

                        // Webex slot data is mapped onto the same HttpFeedback shape the direct
                        // path returns, so the comparison below treats both alike.
                        existingHttpFeedback = new HttpFeedback
                        {
                            ServerUrl = webexHttpFeedback.URL,
                            FeedbackSlot = FeedbackSlot,
                            Status = webexHttpFeedback.Status,
                            Expressions = webexHttpFeedback.Expression.Select( e => e.value ).ToList()
                        };
                    }
                }
                else
                {
                    // cisco http feedback
                    var endpointIP = EndpointRepository.GetVideoSystemIpAddress( endpoint );
                    // A missing IP, username or password each ends the check with an information
                    // log and no registration attempt.
                    if ( string.IsNullOrEmpty( endpointIP ) )
                    {
                        _logger.JalviviaInformation( "No IP address for endpoint " + endpoint.RoomAddress + " - can't check httpfeedback slots" );
                        return;
                    }

                    if ( string.IsNullOrEmpty( endpoint.Username ) )
                    {
                        _logger.JalviviaInformation( "No username for endpoint " + endpoint.RoomAddress + " - can't check httpfeedback slots" );
                        return;
                    }

                    if ( string.IsNullOrEmpty( endpoint.Password ) )
                    {
                        _logger.JalviviaInformation( "No password for endpoint " + endpoint.RoomAddress + " - can't check httpfeedback slots" );
                        return;
                    }

                    endpointAddress = $"http{( endpoint.IsHttps ? "s" : "" )}" + "://" + endpointIP;

                    List<HttpFeedback> endpointHttpFeedbacks = await CiscoEndpointHttpFeedbackApi.GetHttpFeedbackStatusAsync( endpointAddress,
                        endpoint.Username, endpoint.GetSystemPasswordCleartext() );

                    // SingleOrDefault throws if the endpoint reports the slot twice; the outer
                    // catch logs it and nothing is written.
                    existingHttpFeedback = endpointHttpFeedbacks.SingleOrDefault( x => x.FeedbackSlot == FeedbackSlot );
                }

                // delete if not enabled
                if ( !endpoint.Enabled && existingHttpFeedback != null && isWebexEndpoint )
                {
                    await WebexCommands.DeregisterHttpFeedbackSlot( endpoint.WebexDeviceId, existingHttpFeedback.FeedbackSlot );

                    return;
                }

                // build the pare list sent to the endpoint
                List<string> expressions = new List<string>();
                // The list always ends with the four call and microphone expressions; people
                // count, diagnostics and the IPv4/IPv6 pair depend on endpoint and global flags.
                if ( endpoint.UseRoomSeriesAsSensor )
                {
                    expressions.Add( _peopleCountExpression );
                }

                if ( !_config.TurnOffEndpointsDiagnosticsExpression )
                {
                    expressions.Add( _diagnosticsExpression );
                }

                if ( endpoint.TrackIpAddressChanges )
                {
                    expressions.Add( _ipv4Expression );
                    expressions.Add( _ipv6Expression );
                }

                expressions.Add( _callDisconnectExpression );
                expressions.Add( _callUnansweredExpression );
                expressions.Add( _callConnectedExpression );
                expressions.Add( _microphonesMuteExpression );

                bool update = false;

                // determine if an update is required
                if ( existingHttpFeedback == null )
                {
                    update = true;
                }
                else if ( existingHttpFeedback.Status == "Failed" )
                {
                    update = true;
                }
                else if ( existingHttpFeedback.ServerUrl != externalUrl )
                {
                    update = true;
                }
                else if ( expressions.Any( x => !existingHttpFeedback.Expressions.Contains( x ) ) )
                {
                    update = true;
                }

                if ( !update )
                {
                    _logger.JalviviaDebug( "No update of http feedback registration required for " + endpoint.RoomAddress );

                    return;
                }

                // message the endpoint
                var httpFeedback = new HttpFeedback
                {
                    FeedbackSlot = FeedbackSlot,
                    ServerUrl = externalUrl,
                    Expressions = expressions
                };

                _logger.JalviviaInformation( "Updating http feedback registration for " + endpoint.RoomAddress );

                if ( existingHttpFeedback != null )
                {
                    _logger.JalviviaDebug( $"Was url: {existingHttpFeedback.ServerUrl}, status: {existingHttpFeedback.Status}, expressions: {string.Join( ", ", existingHttpFeedback.Expressions )}" );
                }
                _logger.JalviviaDebug( $"Updating to url: {httpFeedback.ServerUrl}, expressions: {string.Join( ", ", httpFeedback.Expressions )}" );

                if ( isWebexEndpoint )
                {
                    await WebexCommands.SetHttpFeedbackSlot( endpoint.WebexDeviceId, httpFeedback );
                }
                else
                {
                    // The direct path also passes EndpointType and fetches the cleartext password
                    // again.
                    await CiscoEndpointHttpFeedbackApi.SetHttpFeedbackAsync( endpointAddress, endpoint.EndpointType, endpoint.Username, endpoint.GetSystemPasswordCleartext(), httpFeedback );
                }
            }
            catch ( Exception ex )
            {
                _logger.JalviviaError( ex, "Failed to validate http feedback settings for " + endpoint.RoomAddress );
            }
        }

        private void ValidateHttpFeedbackIfNeeded( CoreEndpointResponse endpoint )
        {
            // Offline endpoints are skipped without touching their timestamp, so one that
            // reconnects is checked on the next pass if its interval has elapsed.
            if ( EndpointIsOffline( endpoint.UniqueId ) )
            {
                return;
            }

            if ( IsTimeToCheckHttpFeedback( endpoint.IpAddress ) )
            {
                // The timestamp is stored before the call, so a failed validation still waits 20
                // minutes. The worker blocks on each validation, so endpoints are handled one at a
                // time.
                LastHttpFeedbackValidation[endpoint.IpAddress] = DateTime.UtcNow;
                ValidateHttpFeedbackSettings( endpoint ).GetAwaiter().GetResult();
            }
        }

        internal bool IsTimeToCheckHttpFeedback( string endpointIpAddress )
        {
            if ( LastHttpFeedbackValidation.TryGetValue( endpointIpAddress, out DateTime resultRecorded ) )
            {
                // Strictly later than the last check plus 20 minutes. Validated at 10:00 UTC, a
                // pass at 10:15 returns false and one at 10:21 returns true; an unseen IP returns
                // true.
                return resultRecorded.Add( ValidateHttpFeedbackInterval ) < DateTime.UtcNow;
            }

            return true;
        }

        /// <summary>
        /// Start the subscriber.
        /// </summary>
        /// <returns>Task.</returns>
        public Task Start()
        {
            SubscriberThread = new Thread( SubscribingWorker );
            SubscriberThread.Name = "Cisco Subscriber Thread";
            // Cleared before the thread starts, so a worker started after an earlier Stop does not
            // exit at once.
            _stopSubscriptionWorker = false;
            SubscriberThread.Start();
            _logger.JalviviaInformation( "Cisco end-points subscriber is started!" );
            IsRunning = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stop the subscriber.
        /// </summary>
        /// <returns>Task.</returns>
        public Task Stop()
        {
            // The worker sees the flag only after its current wait or pass ends, so the 5-second
            // Join below can time out and Stop can return while the thread is still waiting.
            _stopSubscriptionWorker = true;

            if ( SubscriberThread != null )
            {
                SubscriberThread.Join( TimeSpan.FromSeconds( 5 ) );
            }

            _logger.JalviviaInformation( "Cisco end-points subscriber is stopped!" );
            IsRunning = false;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
