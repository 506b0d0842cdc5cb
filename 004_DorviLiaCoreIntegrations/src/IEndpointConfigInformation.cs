namespace DorviLia.Core.Integrations;

/// <summary>
/// There are two lookups: Webex devices by device id, and other endpoints by a key made of the
/// tenant id and the room mailbox joined by a single colon.
/// </summary>
public interface IEndpointConfigInformation
{
    /// <summary>
    /// Retrieves the configuration information for the specified Webex device.
    /// </summary>
    /// <param name="webexDeviceId">The identifier of the Webex device for which to get configuration information.</param>
    /// <returns>A string containing the configuration details for the specified device.</returns>
    public string GetWebexEndpointInformation(string webexDeviceId);

    /// <summary>
    /// Retrieves the endpoint configuration information for the specified unique identifier.
    /// </summary>
    /// <param name="uniqueId">The unique identifier corresponding to tenantId:roomMailbox. It is only use for non-webex endpoints and trigger in admin URI </param>
    /// <returns>A string containing the endpoint information.</returns>
    public string GetEndpointInformation(string uniqueId);
}
