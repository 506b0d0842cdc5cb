/*
 * Builds a Microsoft Graph API client from app credentials: client id, tenant id and client
 * secret.
 */
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.ConfigV2.Helpers;

public interface IGraphClientFactory
{
    /// <summary>
    /// Without an environment argument the client targets the public cloud.
    /// </summary>
    MicrosoftGraphApiClient CreateGraphClient(
        string clientId,
        string tenantId,
        string clientSecret,
        GraphEnvironment microsoftEnvironment = GraphEnvironment.public_cloud);
}
