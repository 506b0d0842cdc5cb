using Microsoft.Extensions.Logging;

namespace DorviLia.JOIN.Webserver.Auth
{
    /// <summary>
    /// This class is used to avoid "Authentication operation was canceled" message in log when authentication header is invalid or missing
    /// </summary>
    public class AuthenticationHandlerLoggerFactory : ILoggerFactory
    {
        /// <summary>
        /// Every logger handed out is this single one. The base handler's messages therefore land
        /// under one fixed category that log filters can silence.
        /// </summary>
        private readonly ILogger _logger;

        public AuthenticationHandlerLoggerFactory(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("Microsoft.AspNetCore.Authentication.AuthenticationHandler");
        }

        public void AddProvider(ILoggerProvider provider)
        {
            // Ignore additions of further logger providers.
        }

        public ILogger CreateLogger(string categoryName)
        {
            // Ignore the category name chosen by the caller and return our target logger.
            return _logger;
        }

        /// <summary>
        /// The wrapped factory is injected, so it is not disposed here.
        /// </summary>
        public void Dispose()
        {
            // Do nothing.
        }
    }
}
