/*
 * Holds the shared WebexCommands client that other classes reach through the public webexCommands
 * field. The client is built only when the Webex client id, client secret and refresh token are
 * all set; otherwise the field stays null. ResetAccessToken replaces it with a newly built
 * instance.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Integrations;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.EndpointMacros;
using System.Net.Http;

namespace DorviLia.SMS.Library
{
    public class WebexCommandWrapper
    {
        ApplicationSettings appSettings;
        private readonly IDbConnectionFactory dbConnectionFactory;
        private readonly IEndpointConfigInformation _webexEndpointInformation;
        public WebexCommands webexCommands;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILoggerFactory _loggerFactory;
        public WebexCommandWrapper(
            ApplicationSettings appsettings,
            IDbConnectionFactory dbConnectionFactory,
            IEndpointConfigInformation webexEndpointInformation,
            IHttpClientFactory httpClientFactory,
            ILoggerFactory loggerFactory
            )
        {
            appSettings = appsettings;
            this.dbConnectionFactory = dbConnectionFactory;
            _webexEndpointInformation = webexEndpointInformation;
            _httpClientFactory = httpClientFactory;
            _loggerFactory = loggerFactory;
            if (!IsWebexAvailable){
                return;
            }

            SetUpWebexCommand();

        }

        /// <summary>
        /// All three credentials must be non-empty. If any one is missing, neither the constructor
        /// nor ResetAccessToken creates a client.
        /// </summary>
        public bool IsWebexAvailable { get{
                return !string.IsNullOrEmpty(appSettings.WebexClientId) && !string.IsNullOrEmpty(appSettings.WebexClientSecret) && !string.IsNullOrEmpty(appSettings.WebexRefreshToken);
        } }

        /// <summary>
        /// Builds a new WebexCommands from the current settings, so changed credentials take
        /// effect. Callers that read webexCommands afterwards get the new instance.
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
            // The stored client secret passes through EncryptionHelper.tryDecrypt before use,
            // while the client id and refresh token are passed as stored.
            var decryptedSecret = EncryptionHelper.tryDecrypt(appSettings.WebexClientSecret);
            webexCommands = new WebexCommands(dbConnectionFactory, _webexEndpointInformation, _httpClientFactory, appSettings.WebexClientId, decryptedSecret, appSettings.WebexRefreshToken, appSettings.UseFedRampWebex, appSettings.AdvancedSettings.VideosystemHttpTimeoutMillseconds, _loggerFactory.CreateLogger<WebexCommands>());
        }
    }
}
