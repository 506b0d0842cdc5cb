/*
 * Finds an endpoint by unique id in the configured endpoint list, picks the first registered
 * sender whose IsEndpointTypeSupported accepts it, and forwards the command to that sender. All
 * four public commands go through SendCommand, so they look up the endpoint and choose the sender
 * the same way and fail with the same exceptions.
 */
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Models.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    /// <summary>
    /// Class for endpoints commands. 
    /// The class will delegate the sending of the command to a <see cref="IEndpointCommandsSender"/>. It will determine the correct command sender.
    /// Each command accepts an endpoint id that should point to an entry in the <see cref="Config"/>.
    /// </summary>
    public class EndpointCommands
    {
        private Config _config;
        /// <summary>
        /// Order matters: when several senders accept the same endpoint, the first one in this
        /// sequence is used.
        /// </summary>
        private readonly IEnumerable<IEndpointCommandsSender> _senders;
        public EndpointCommands(Config config, IEnumerable<IEndpointCommandsSender> senders) {
            _config = config;
            _senders = senders;
        }

        private CoreEndpointResponse GetEndpoint(string endpointId)
        {
            var endpoints = _config.CoreDBvideoEndpoints["endpoints"];
            // SingleOrDefault returns null when no entry matches and throws if two entries share
            // the same id.
            var endpoint = endpoints.SingleOrDefault(x => x.UniqueId == endpointId);
            return endpoint;
        }

        private IEndpointCommandsSender GetEndpointCommandsSender(CoreEndpointResponse endpoint)
        {
            var sender = _senders.FirstOrDefault(x => x.IsEndpointTypeSupported(endpoint));
            return sender;
        }

        /// <summary>
        /// Resolves the endpoint and its sender, then runs the supplied lambda with them. An
        /// unknown id throws ArgumentOutOfRangeException and an endpoint that no sender accepts
        /// throws ArgumentException, both synchronously before any task is created.
        /// </summary>
        private Task<bool> SendCommand(String endpointId, Func<IEndpointCommandsSender, CoreEndpointResponse, Task<bool>> sendCommand)
        {
            var endpoint = GetEndpoint(endpointId);
            if (endpoint == null)
            {
                throw new ArgumentOutOfRangeException($"Unknown endpoint id {endpointId}");
            }
            var commandsSender = GetEndpointCommandsSender(endpoint);
            if (commandsSender == null)
            {
                throw new ArgumentException($"No command sender for this endpoint type");
            }

            // The sender's task is returned as is and is not awaited here.
            return sendCommand(commandsSender, endpoint);
        }

        public Task<bool> MicrophonesMute(string endpointId)
        {
            return SendCommand(endpointId, (commandSender, endpoint) => commandSender.MicrophonesMute(endpoint));
        }

        /// <summary>
        /// Follows the same path as MicrophonesMute but calls the sender's unmute command.
        /// </summary>
        public Task<bool> MircophonesUnmute(string endpointId)
        {
            return SendCommand(endpointId, (commandSender, endpoint) => commandSender.MicrophonesUnmute(endpoint));
        }

        public Task<bool> EndpointDial(String endpointId, String uri)
        {
            return SendCommand(endpointId, (commandSender, endpoint) => commandSender.EndpointDial(endpoint, uri));
        }

        public Task<bool> DisconnectEndpoint(String endpointId, String callId)
        {
            return SendCommand(endpointId, (commandSender, endpoint) => commandSender.DisconnectEndpoint(endpoint, callId));
        }
    }
}
