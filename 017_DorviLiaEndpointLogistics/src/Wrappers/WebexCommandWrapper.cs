/*
 * Lazily builds and holds a WebexCommands client from the Webex settings in the shared
 * ConfigModel. Callers read the WebexCommands property, which yields null while the client id,
 * client secret or refresh token is missing and otherwise creates the client on first use;
 * ResetAccessToken replaces it with a fresh instance built from the current settings.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Integrations;
using DorviLia.EndpointLogistics.Models;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;

namespace DorviLia.EndpointLogistics.Wrappers
{
    public class WebexCommandWrapper
    {
        private readonly IDbConnectionFactory dbConnectionFactory;
        private ConfigModel _config;
        private readonly IEndpointConfigInformation _webexEndpointInformation;
        private WebexCommands _webexCommands;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;

        /// <summary>
        /// The availability check runs on every read, so clearing a credential makes this return
        /// null even with an instance cached; otherwise the first built instance is reused until
        /// ResetAccessToken replaces it.
        /// </summary>
        public WebexCommands WebexCommands
        {
            get
            {
                if (!IsWebexAvailable)
                {
                    return null;
                }
                if (_webexCommands == null)
                {
                    SetUpWebexCommand();
                }
                return _webexCommands;
            }
        }

        public WebexCommandWrapper(ConfigModel config, IDbConnectionFactory dbConnectionFactory, IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            _config = config;
            this.dbConnectionFactory = dbConnectionFactory;
            _webexEndpointInformation = webexEndpointInformation;
            _httpClientFactory = httpClientFactory;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// All three values must be non-empty; a null WebexConnection counts as missing.
        /// </summary>
        private bool IsWebexAvailable
        {
            get
            {
                if (string.IsNullOrEmpty(_config.WebexConnection?.webexClientId)) return false;
                if (string.IsNullOrEmpty(_config.WebexConnection?.webexClientSecret)) return false;
                if (string.IsNullOrEmpty(_config.WebexConnection?.refreshToken)) return false;
                return true;
            }
        }
        /// <summary>
        /// Does nothing while credentials are missing, leaving any existing instance in place;
        /// otherwise it always builds a new client and discards the old one with its state.
        /// </summary>
        public void ResetAccessToken()
        {
            if (!IsWebexAvailable)
            {
                return;
            }
            SetUpWebexCommand();
        }

        private void SetUpWebexCommand()
        {
            // The stored secret goes through tryDecrypt before use, while the client id and
            // refresh token are passed as stored.
            var clientSecret = EncryptionHelper.tryDecrypt(_config.WebexConnection.webexClientSecret);

            var webProxy = new WebProxy();
            if (_config.UseProxyForWebex)
            {
                webProxy = new WebProxy(new Uri($"{_config.ProxyServerAddress}:{_config.ProxyServerPort}"));
                if (!string.IsNullOrWhiteSpace(_config.ProxyServerUsername))
                {
                    webProxy.Credentials = new NetworkCredential(_config.ProxyServerUsername, EncryptionHelper.tryDecrypt(_config.ProxyServerPassword));
                }
            }

            // Each build gets its own logger from the factory and the shared HTTP client factory
            // for its calls.
            _webexCommands = new WebexCommands(dbConnectionFactory, _webexEndpointInformation, 
                _httpClientFactory,
                _config.WebexConnection.webexClientId, clientSecret, _config.WebexConnection.refreshToken, _config.UseFedRampWebex,
                _loggerFactory.CreateLogger<WebexCommands>());
        }
        
    }
}
