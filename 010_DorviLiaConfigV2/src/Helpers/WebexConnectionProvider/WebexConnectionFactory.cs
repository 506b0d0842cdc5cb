/*
 * Builds Webex integration managers from a proxy factory, a database connection factory, endpoint
 * information and a logger factory, all captured once at construction.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Http;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Utils;
using DorviLia.Core.Integrations;

namespace DorviLia.ConfigV2.Helpers.WebexConnectionProvider;

public class WebexConnectionFactory : IWebexConnectionFactory
{
    private IConfigV2WebProxyFactory _webProxyFactory;
    private IDbConnectionFactory _dbConnectionFactory;
    private IEndpointConfigInformation _endpointConfigInformation;
    private ILoggerFactory _loggerFactory;

    public WebexConnectionFactory(
        IConfigV2WebProxyFactory webProxyFactory,
        IDbConnectionFactory dbConnectionFactory,
        IEndpointConfigInformation endpointConfigInformation,
        ILoggerFactory loggerFactory)
    {
        _webProxyFactory = webProxyFactory;
        _dbConnectionFactory = dbConnectionFactory;
        _endpointConfigInformation = endpointConfigInformation;
        _loggerFactory = loggerFactory;
    }

    public IWebexIntegrationManager Create()
    {
        // Each call asks for a new Webex proxy and wraps it in a new CustomHttpClientFactory, so
        // nothing is cached between calls; the returned WebexIntegrationManager gets that HTTP
        // factory along with the stored database factory, endpoint information and logger factory.
        var webProxy = _webProxyFactory.CreateWebProxyForWebex();
        var httpFactory = new CustomHttpClientFactory(webProxy);

        return new WebexIntegrationManager(_dbConnectionFactory, _endpointConfigInformation, httpFactory,
            _loggerFactory);
    }
}
