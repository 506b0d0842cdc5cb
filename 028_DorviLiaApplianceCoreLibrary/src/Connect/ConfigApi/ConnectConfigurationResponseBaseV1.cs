using System.Net;

namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi;

/// <summary>
/// Base-version
/// Contains properties that are useful in all responses towards all web-methods in CONNECT configuration-API.
/// </summary>
public class ConnectConfigurationResponseBaseV1
{
    /// <summary>
    /// Operation result from server (CONNECT)
    /// </summary>
    public HttpStatusCode StatusCode { get; set; }

    /// <summary>
    /// Status from CONNECT server
    /// </summary>
    public string? StatusMessage { get; set; }
}
