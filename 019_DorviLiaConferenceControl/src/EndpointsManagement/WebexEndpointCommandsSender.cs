/*
 * Forwards dial, hang-up and mute commands for RpioWebex endpoints to a WebexCommands instance,
 * addressed by the endpoint's Webex device id. The constructor creates that instance only when a
 * Webex connection is configured and enabled. Before creating it, the constructor builds an
 * optional proxy and decrypts the client secret. When no instance was created, every command
 * returns a completed false instead of throwing.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Integrations;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    public class WebexEndpointCommandsSender : IEndpointCommandsSender
    {
        /// <summary>
        /// Stays null when the Webex connection is missing or disabled, and each command method
        /// checks it before use.
        /// </summary>
        WebexCommands? _webexCommands;
        private readonly ILoggerFactory _loggerFactory;

        public WebexEndpointCommandsSender(Config config,
            IDbConnectionFactory dbConnectionFactory,
            IHttpClientFactory httpClientFactory,
            IEndpointConfigInformation endpointConfigInformation,
            ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            if (config.WebexConnection != null && config.WebexConnection.Enabled)
            {
                WebProxy? proxySettings = null;
                if (config.UseProxyForWebex)
                {
                    proxySettings = new WebProxy(new Uri($"{config.ProxyServerAddress}:{config.ProxyServerPort}"));

                    // Credentials are attached only when a non-blank username is set, and the
                    // stored password is decrypted first.
                    if (!String.IsNullOrWhiteSpace(config.ProxyServerUsername))
                    {
                        proxySettings.Credentials = new NetworkCredential(config.ProxyServerUsername, EncryptionHelper.tryDecrypt(config.ProxyServerPassword));
                    }
                }

                // The secret is decrypted here, while the client id and refresh token are passed
                // on as stored.
                string webexClientSecret = EncryptionHelper.tryDecrypt(config.WebexConnection.webexClientSecret);

                _webexCommands = new WebexCommands(dbConnectionFactory, endpointConfigInformation, httpClientFactory, config.WebexConnection.webexClientId,
                  webexClientSecret, config.WebexConnection.refreshToken, config.UseFedRampWebex, loggerFactory.CreateLogger<WebexCommands>());
            }
        }

        /// <summary>
        /// Both a non-empty WebexDeviceId and the RpioWebex type are required. This check is what
        /// the command methods rely on when they pass the device id with the null-forgiving
        /// operator.
        /// </summary>
        public bool IsEndpointTypeSupported(CoreEndpointResponse endpoint) => !String.IsNullOrEmpty(endpoint.WebexDeviceId) && endpoint.EndpointType == (int)EndpointTypes.RpioWebex;

        public Task<bool> DisconnectEndpoint(CoreEndpointResponse endpoint, string callId)
        {
            // Returns false without contacting Webex when the constructor skipped setup.
            if (_webexCommands == null) return Task.FromResult(false);
            return _webexCommands.DisconnectFromMeeting(endpoint.WebexDeviceId!, callId);
        }

        public Task<bool> EndpointDial(CoreEndpointResponse endpoint, string uri)
        {
            if (_webexCommands == null) return Task.FromResult(false);
            return _webexCommands.ConnectToMeeting(endpoint.WebexDeviceId!, uri);
        }

        public Task<bool> MicrophonesMute(CoreEndpointResponse endpoint)
        {
            if (_webexCommands == null) return Task.FromResult(false);
            return _webexCommands.MuteEndpointMicrophones(endpoint.WebexDeviceId!);
        }

        public Task<bool> MicrophonesUnmute(CoreEndpointResponse endpoint)
        {
            if (_webexCommands == null) return Task.FromResult(false);
            return _webexCommands.UnmuteEndpointMicrophones(endpoint.WebexDeviceId!);
        }

    }
}
