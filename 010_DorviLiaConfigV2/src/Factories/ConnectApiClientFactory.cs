/*
 * Builds CONNECT provisioning API clients whose HTTP traffic goes through the proxy supplied by
 * the web proxy factory. Every client shares the injected credentials manager and logger factory.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Appliance.Core.Library.Http;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Services;

namespace DorviLia.ConfigV2.Factories;

public class ConnectApiClientFactory : IConnectApiClientFactory
{

    private readonly IConfigV2WebProxyFactory _webProxyFactory;
    private readonly ICredentialsManager _credentialsManager;
    private readonly ILoggerFactory _loggerFactory;

    public ConnectApiClientFactory(IConfigV2WebProxyFactory webProxyFactory, ICredentialsManager credentialsManager, ILoggerFactory loggerFactory)
    {
        _webProxyFactory = webProxyFactory;
        _credentialsManager = credentialsManager;
        _loggerFactory = loggerFactory;
    }

    public IConnectApiClient Create()
    {
        // The proxy is requested again on every Create call rather than once in the constructor,
        // and each client gets its own CustomHttpClientFactory wrapping that proxy.
        var webProxy = _webProxyFactory.CreateWebProxyForConnect();
        var httpFactory = new CustomHttpClientFactory(webProxy);

        return new ConnectApiClient(
            httpFactory,
            _credentialsManager,
            _loggerFactory.CreateLogger<ConnectApiClient>());
        
    }
}
