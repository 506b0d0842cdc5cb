/*
 * Builds a MicrosoftGraphApiClient from app credentials. It routes the client through the calendar
 * web proxy from the injected factory and picks the API and auth URLs from the chosen cloud
 * environment.
 */
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.ConfigV2.Helpers;

public class GraphClientFactory : IGraphClientFactory
{
    private IConfigV2WebProxyFactory _webProxyFactory;
    public GraphClientFactory(
        IConfigV2WebProxyFactory webProxyFactory)
    {
        _webProxyFactory = webProxyFactory;
    }

    public MicrosoftGraphApiClient CreateGraphClient(
        string clientId,
        string tenantId,
        string clientSecret,
        GraphEnvironment microsoftEnvironment = GraphEnvironment.public_cloud)
    {
        string ApiUrl, AuthUrl;

        // The proxy is requested from the factory on every call rather than held in a field.
        var proxy = _webProxyFactory.CreateWebProxyForCalendar();

        var urlConfig = GetGraphUrlConfig(microsoftEnvironment);
        ApiUrl = urlConfig.ApiUrl;
        AuthUrl = urlConfig.AuthUrl;

        return new MicrosoftGraphApiClient(clientId, tenantId, clientSecret, proxy, ApiUrl, AuthUrl);
    }

    private static GraphUrlConfig GetGraphUrlConfig(GraphEnvironment microsoftEnvironment)
    {
        // gcc and gcc_high map to their own URL sets. public_cloud and any other value, including
        // an undefined enum number, fall back to GraphUrlConfigs.GRAPH.
        return microsoftEnvironment switch
        {
            GraphEnvironment.gcc => GraphUrlConfigs.US_GOV_L4_GRAPH,
            GraphEnvironment.gcc_high => GraphUrlConfigs.US_GOV_L5_DOD_GRAPH,
            _ => GraphUrlConfigs.GRAPH
        };
    }
}
