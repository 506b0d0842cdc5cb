/*
 * Turns on request body buffering so later middleware and controllers can read the body more than
 * once.
 */
using Microsoft.AspNetCore.Http;

namespace DorviLia.FC.GatewayLauncher.Middleware;

public class EnableRequestBodyBufferingMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        context.Request.EnableBuffering();
        await next(context); 
    }
}
