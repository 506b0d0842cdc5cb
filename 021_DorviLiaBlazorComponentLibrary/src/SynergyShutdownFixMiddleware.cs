using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System.Linq;
using System.Threading.Tasks;

namespace DorviLia.BlazorComponentLibrary
{
    /// <summary>
    /// Extension method for the <see cref="IApplicationBuilder"/> to add the <see cref="SynergyShutdownFixMiddleware"/> to the 
    /// application request pipeline.
    /// </summary>
    public static class ApplicationBuilderExtensions
    {
        /// <summary>
        /// Adds the <see cref="SynergyShutdownFixMiddleware"/> to the application request pipeline.
        /// </summary>
        /// <param name="builder">The current applicationBuilder instance.</param>
        /// <returns>The updated <see cref="IApplicationBuilder"/>.</returns>
        public static IApplicationBuilder UseSynergyShutdownFix(this IApplicationBuilder builder)
        {
            // Register this before the Blazor hub is mapped, otherwise negotiate requests reach
            // the hub before this check runs.
            builder.UseMiddleware<SynergyShutdownFixMiddleware>();
            return builder;
        }
    }


    /// <summary>
    /// Middleware to prevent new Blazor connections from being established during application shutdown.
    /// </summary>
    /// <remarks>This middleware checks if the application is currently stopping and prevents new connections
    /// from being established to the Blazor hub.</remarks>
    public class SynergyShutdownFixMiddleware
    {
        private RequestDelegate _next;
        private IHostApplicationLifetime _applicationLifetime;


        public SynergyShutdownFixMiddleware(RequestDelegate next, IHostApplicationLifetime applicationLifetime)
        {
            _next = next;
            _applicationLifetime = applicationLifetime;
        }

        public Task InvokeAsync(HttpContext context)
        {
            // If we have Shut Down but not yet reconnected
            if (_applicationLifetime.ApplicationStopping.IsCancellationRequested)
            {
                // StartsWithSegments matches "/_blazor/negotiate" and deeper segments but not
                // "/_blazor/negotiateX". Only new negotiations are refused; existing connections
                // and other requests pass through.
                if (context.Request.Path.StartsWithSegments("/_blazor/negotiate"))
                {
                    // The pipeline stops here with an empty 503 body and the next delegate is
                    // never called.
                    context.Response.StatusCode = 503;
                    return Task.CompletedTask;
                }
            }

            return _next(context);
        }
    }

}
