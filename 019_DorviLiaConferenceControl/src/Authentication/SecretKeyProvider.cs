/*
 * Supplies the identity server public key read from Config.OAuthServerConfig, which
 * JwtTokenHandler decodes and imports. If reading it throws, for instance because
 * OAuthServerConfig is null, the error is logged and null is returned.
 */
using Microsoft.Extensions.Logging;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConferenceControl.Authentication;
using Config = DorviLia.ConferenceControl.Models.Config.Config;

    public class SecretKeyProvider
    {
        private readonly ILogger<SecretKeyProvider> _logger;
        private Config _config;

        public SecretKeyProvider(Config config, ILogger<SecretKeyProvider> logger)
        {
            _config = config;
            _logger = logger;
        }
        public string GetSecretKey()
        {
            try
            {
                return _config.OAuthServerConfig.IdentityServerPublicKey;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"{e}");
                return null;
            }
        }
    }
