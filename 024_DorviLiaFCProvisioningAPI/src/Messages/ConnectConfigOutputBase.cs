/*
 * Base result for connect-config outputs: a status message plus an HTTP status code that defaults
 * to 200 OK.
 */
namespace DorviLia.FC.ProvisioningAPI.Messages
{
    using System.Net;

    public class ConnectConfigOutputBase : IConnectConfigOutput
    {
        public string StatusMessage { get; init; }
        public HttpStatusCode StatusCode { get; init; } = HttpStatusCode.OK;
    }
}
