/*
 * Sends mute, unmute, dial and disconnect commands to an endpoint by passing its IP address,
 * username and decrypted password to one CiscoEndpointApiCommands instance created in the
 * constructor. EndpointCommands calls IsEndpointTypeSupported to decide whether this sender should
 * handle a given endpoint.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.Core.Integrations;
using System.Threading.Tasks;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    /// <summary>
    /// Class for managing commands to Cisco endpoints. The class will send the command to the endpoint using its underlying command sender.
    /// </summary>
    public class CiscoEndpointCommandsSender : IEndpointCommandsSender
    {
        private CiscoEndpointApiCommands _endpointCommands;
        public CiscoEndpointCommandsSender(ILogger<CiscoEndpointApiCommands> logger)
        {
            // Built once here and reused by every command below.
            _endpointCommands = new CiscoEndpointApiCommands(logger, null, 100d);
        }

        /// <summary>
        /// Accepts an endpoint only when both checks pass: its type is not RpioWebex and its Webex
        /// device id is null or empty. For example, a non-Webex type that has a WebexDeviceId set
        /// is still rejected.
        /// </summary>
        public bool IsEndpointTypeSupported(CoreEndpointResponse endpoint)
        {
            return endpoint.EndpointType != (int) EndpointTypes.RpioWebex && string.IsNullOrEmpty(endpoint.WebexDeviceId);
        }
        public Task<bool> DisconnectEndpoint(CoreEndpointResponse endpoint, string callId)
        {
            // The stored password is decrypted again on every call rather than cached.
            return _endpointCommands.DisconnectFromMeeting(callId, endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password));
        }

        public Task<bool> EndpointDial(CoreEndpointResponse endpoint, string uri)
        {
            return _endpointCommands.ConnectToMeeting(uri, endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password));
        }

        public Task<bool> MicrophonesMute(CoreEndpointResponse endpoint)
        {
            return _endpointCommands.MuteEndpointMicrophones(endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password));
        }

        public Task<bool> MicrophonesUnmute(CoreEndpointResponse endpoint)
        {
            return _endpointCommands.UnmuteEndpointMicrophones(endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password));
        }
    }
}
