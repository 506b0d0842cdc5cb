using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    // This hosted service is started on DorviLia service startup and stopped when it exits.
    // It finds all eligible Poly endpoints and checks their status at a regular interval using SSH.
    public class PolyStatusChecker : IHostedService
    {
        private readonly ILogger<PolyStatusChecker> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly Config _config;
        private readonly PolyEndpointStatusCache _polyEndpointStatusCache;
        private Task? _statusChecker;
        /// <summary>
        /// One reused SSH connection per endpoint UniqueId, opened on its first poll and removed
        /// once the endpoint is no longer checked.
        /// </summary>
        private readonly Dictionary<string, PolySSHClient> _sshClients = new Dictionary<string, PolySSHClient>();
        /// <summary>
        /// Filled only in the constructor, so endpoints added or changed in config later are not
        /// polled by this instance.
        /// </summary>
        private readonly List<CoreEndpointResponse> _polyEndpoints = new List<CoreEndpointResponse>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Pause after a full pass over all endpoints, so one round takes 5 seconds plus the SSH
        /// time of every checked endpoint.
        /// </summary>
        private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(5);

        public PolyStatusChecker(Config config, PolyEndpointStatusCache polyEndpointStatusCache, ILoggerFactory loggerFactory)
        {
            _config = config;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<PolyStatusChecker>();

            _polyEndpointStatusCache = polyEndpointStatusCache;
            // Find all enabled Poly endpoints with SSH enabled and IP address set
            _polyEndpoints.AddRange(_config.CoreDBvideoEndpoints["endpoints"].Where(x => x.Enabled && x.EndpointType == (int)EndpointTypes.PLCM && (x.PolyOptions?.UseSSH ?? false) && !String.IsNullOrEmpty(x.IpAddress)));
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The status checker task runs independent of the cancellation token.
            // This is intentional because service startup can take a long time, and if a cancellation
            // request is sent while the service is trying to start, it can cause the cancellation.
            // That prevents the service from starting which results in a crash loop.
            _statusChecker = Task.Run(async () =>
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    foreach (CoreEndpointResponse polyEndpoint in _polyEndpoints)
                    {
                        if (_cts.Token.IsCancellationRequested)
                        {
                            // Partial endpoint list updates are acceptable.
                            break;
                        }
                        // Only check endpoint status if it is in use by something in Core.
                        // This also ensures that an endpoint is not checked until it has been
                        // in use for at least a few seconds to allow changes to finish updating.
                        if (!_polyEndpointStatusCache.ShouldCheckEndpoint(polyEndpoint.UniqueId))
                        {
                            // Attempt to remove the client from the dictionary
                            // and free up resources if the endpoint is not in use
                            RemoveSSHClient(polyEndpoint);
                            continue;
                        }
                        try
                        {
                            PolySSHClient sshClient = GetSSHClient(polyEndpoint);
                            // Fetch the endpoint status state over SSH
                            string connectedUri = await sshClient.GetConnectedUri();
                            // A null mute reading is stored as not muted, so a wait for "Off" can
                            // pass on an unknown reading.
                            bool isMuted = await sshClient.GetIsMuted() ?? false;
                            // Set the state in the cache so everything using it can see it
                            _polyEndpointStatusCache.SetEndpointConnectedUri(polyEndpoint.UniqueId, connectedUri);
                            _polyEndpointStatusCache.SetIsEndpointMuted(polyEndpoint.UniqueId, isMuted);
                        }
                        catch (Exception e)
                        {
                            // The failing endpoint's client stays in the dictionary and is reused
                            // next round, and its cached values keep their last state.
                            _logger.JalviviaError(e, $"Error checking status for Poly endpoint {polyEndpoint.UniqueId}. {e.Message}");
                        }
                    }
                    try
                    {
                        // Cancelling ends the delay early with an exception; the catch swallows it
                        // and the while condition then exits the loop.
                        await Task.Delay(_checkInterval, _cts.Token);
                    }
                    catch (Exception)
                    {
                        // Ignore the cancellation of the delay.
                    }
                }
            });
            // Returns before the first poll has run; the loop keeps running on the thread pool
            // until StopAsync cancels it.
            return Task.CompletedTask;
        }
        private PolySSHClient GetSSHClient(CoreEndpointResponse polyEndpoint)
        {
            // UniqueId is assumed non-null; it is the key for both this dictionary and the status
            // cache.
            if (!_sshClients.TryGetValue(polyEndpoint.UniqueId!, out var client))
            {
                _logger.JalviviaDebug($"Starting status checking over SSH for {polyEndpoint.UniqueId}");
                client = new PolySSHClient(polyEndpoint.IpAddress!, polyEndpoint.Username!, EncryptionHelper.tryDecrypt(polyEndpoint.Password!), _loggerFactory.CreateLogger<PolySSHClient>());
                _sshClients[polyEndpoint.UniqueId!] = client;
            }
            return client;
        }
        private void RemoveSSHClient(CoreEndpointResponse polyEndpoint)
        {
            if (_sshClients.TryGetValue(polyEndpoint.UniqueId!, out var client))
            {
                _logger.JalviviaDebug($"Stopping status checking over SSH for {polyEndpoint.UniqueId}");
                // Clear the status updates for the endpoint if any exist as the state will no longer be updated
                _polyEndpointStatusCache.ClearCache(polyEndpoint.UniqueId!);
                // Disposed before removal so the connection is closed even though the entry is
                // dropped.
                client.Dispose();
                _sshClients.Remove(polyEndpoint.UniqueId!);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancellation is seen between endpoints and during the delay, not inside an SSH call,
            // and the polling task is not awaited here.
            _cts.Cancel();
            // Close all connections at the end of the session
            foreach (var client in _sshClients)
            {
                // Clients are disposed but stay in the dictionary, and unlike RemoveSSHClient the
                // cache is not cleared.
                client.Value.Dispose();
            }
            return Task.CompletedTask;
        }
    }
}
