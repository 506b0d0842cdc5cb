/*
 * Treats a request as local when its remote IP equals the connection's local IP. If the local IP
 * is unknown, it checks whether the remote IP is a loopback address.
 */
using System.Net;
using Microsoft.AspNetCore.Http;

namespace DorviLia.ConferenceControl.Extensions
{
    public static class HttpContextExtensions
    {
        public static bool IsLocal(this HttpContext context)
        {
            var connection = context.Connection;
            if (connection.RemoteIpAddress != null)
            {
                if (connection.LocalIpAddress != null)
                {
                    return connection.RemoteIpAddress.Equals(connection.LocalIpAddress);
                }

                return IPAddress.IsLoopback(connection.RemoteIpAddress);
            }

            // Reached only when the remote address is null: true only when the local address is
            // null as well.
            return connection.RemoteIpAddress == null && connection.LocalIpAddress == null;
        }
    }
}
