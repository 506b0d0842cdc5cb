/*
 * Sends hang-up, dial, mute and unmute commands to PLCM-type endpoints. Each command opens a new
 * PolySSHClient from the endpoint's address, username and decrypted password, and disposes it when
 * the method returns. The methods run synchronously and return an already completed task holding
 * true whenever the client call returns without throwing.
 */
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.Core.Integrations;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    public class PolyEndpointCommandsSender : IEndpointCommandsSender
    {
        private readonly Microsoft.Extensions.Logging.ILogger<PolySSHClient> _logger;

        public PolyEndpointCommandsSender(Microsoft.Extensions.Logging.ILogger<PolySSHClient> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Only the endpoint type is checked here, so the endpoint's SSH options are not
        /// considered.
        /// </summary>
        public bool IsEndpointTypeSupported(CoreEndpointResponse endpoint) => endpoint.EndpointType == (int)EndpointTypes.PLCM;

        public Task<bool> DisconnectEndpoint(CoreEndpointResponse endpoint, string callId)
        {
            using PolySSHClient client = new PolySSHClient(endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password), _logger);
            // The using declaration disposes the client at method exit, after HangUp returns.
            // callId is never sent to the device.
            client.HangUp();
            return Task.FromResult(true);
        }

        public Task<bool> EndpointDial(CoreEndpointResponse endpoint, string uri)
        {
            using PolySSHClient client = new PolySSHClient(endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password), _logger);
            client.Call(uri);
            return Task.FromResult(true);
        }

        public Task<bool> MicrophonesMute(CoreEndpointResponse endpoint)
        {
            using PolySSHClient client = new PolySSHClient(endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password), _logger);
            {
                client.Mute();
                // The braces form a plain block. The client is still disposed at method end by the
                // using declaration above them.
                return Task.FromResult(true);
            }
        }

        public Task<bool> MicrophonesUnmute(CoreEndpointResponse endpoint)
        {
            using PolySSHClient client = new PolySSHClient(endpoint.IpAddress, endpoint.Username, EncryptionHelper.tryDecrypt(endpoint.Password), _logger);
            {
                client.Unmute();
                return Task.FromResult(true);
            }
        }
    }
}
