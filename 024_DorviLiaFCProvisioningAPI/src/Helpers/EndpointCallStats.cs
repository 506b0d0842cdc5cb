namespace DorviLia.FC.ProvisioningAPI.Helpers;

/// <summary>
/// Stats for a single endpoint over the calculation window.
/// </summary>
/// <param name="EndpointKey">Cache lookup key for this endpoint.</param>
/// <param name="HttpMethod">HTTP verb, e.g. <c>GET</c>.</param>
/// <param name="Route">Normalized route template, e.g. <c>/api/v1/connect/status/{gatewayCallId}</c>.</param>
/// <param name="Version">API version, e.g. <c>1.0</c>.</param>
/// <param name="CallCount">Number of samples included in the calculation.</param>
/// <param name="AverageMilliseconds">Mean round-trip time across the window.</param>
/// <param name="MaxMilliseconds">Slowest round-trip time in the window.</param>
/// <param name="MinMilliseconds">Fastest round-trip time in the window.</param>
public sealed record EndpointCallStats(
    string EndpointKey,
    string HttpMethod,
    string Route,
    string Version,
    long CallCount,
    double AverageMilliseconds,
    long MaxMilliseconds,
    long MinMilliseconds);
