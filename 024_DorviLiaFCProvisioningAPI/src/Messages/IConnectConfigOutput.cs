/*
 * Contract for results carrying an HTTP status code and message, set only at initialisation.
 */
using System.Net;

namespace DorviLia.FC.ProvisioningAPI.Messages
{
    public interface IConnectConfigOutput
    {
        HttpStatusCode StatusCode { get; init; }
        string StatusMessage { get; init; }
    }
}
