using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DorviLia.FC.ResourceManagerAPI.Middleware
{
    /// <summary>
    /// Rejects all webservice calls, except the health status api, while the license is not OK.
    /// </summary>
    public class WebservicesUpDownHandler
    {
        private readonly RequestDelegate _next;
        private readonly IConnectLicenseState _connectLicenseState;

        public WebservicesUpDownHandler(RequestDelegate next, IConnectLicenseState connectLicenseState)
        {
            _next = next;
            _connectLicenseState = connectLicenseState;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            context.Request.EnableBuffering();

            var pathRaw = context.Request.Path.ToString().ToLower();
            string path = pathRaw.ToString().ToLower().TrimEnd('/');
            // The health path stays open so health checks keep reporting while the license blocks
            // everything else.
            if (path == "/_health")
            {
                // all webservices call is allowed for health status api.
            }
            else if (_connectLicenseState.IsLicenseOkForAcceptingConnectRequests == false)
            {
                // WARNING: don't do any logging since that will produce massive loggings. 
                throw new Exception("License is not OK.");
            }

            // This is reached only for /_health or when the license is OK. Otherwise the plain
            // Exception becomes a 500 through ErrorHandler.
            await _next.Invoke(context);
        }
    }
}
