/*
 * Implements IWebProxy on top of the shared ConfigModel. Proxy use is decided on each call from
 * UseProxyForSynergyCloud, so changes written by ConfigSupplier take effect without building a new
 * proxy.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.EndpointLogistics.Models;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.EndpointLogistics.Config
{

    public class ProxyFromConfig : IWebProxy
    {
        private ConfigModel _config;
        private readonly ILogger<ProxyFromConfig> _logger;

        public ProxyFromConfig(ILogger<ProxyFromConfig> logger, ConfigModel config)
        {
            _logger = logger;
            _config = config;
        }

        private bool NeedsProxy => _config.UseProxyForSynergyCloud;

        public ICredentials Credentials
        {
            get
            {
                // No credentials are given when no proxy is used; otherwise the stored password is
                // decrypted again on every read.
                if (!NeedsProxy) return null;

                return new NetworkCredential(_config.ProxyServerUsername,
                    EncryptionHelper.tryDecrypt(_config.ProxyServerPassword));
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public Uri GetProxy(Uri destination)
        {
            if (NeedsProxy)
            {
                _logger.JalviviaDebug("Using proxy {adr}:{port}", new object[] { _config?.ProxyServerAddress, _config?.ProxyServerPort });
                return new Uri(_config?.ProxyServerAddress + ":" + _config?.ProxyServerPort);
            }

            _logger.JalviviaDebug("Not using proxy");
            return null;
        }

        public bool IsBypassed(Uri host)
        {
            // Either every host is bypassed or none is, and the host argument is ignored.
            return !NeedsProxy;
        }
    }
}
