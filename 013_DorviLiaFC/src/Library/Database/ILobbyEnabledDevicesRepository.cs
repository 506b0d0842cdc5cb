/*
 * Declares an async check of whether a tenant trusts an endpoint URI.
 */
namespace DorviLia.FC.Library.Database;

public interface ILobbyEnabledDevicesRepository
{
    Task <bool>IsTrustedEndpointUri(string tenantId, string endpointUri);
}
