/*
 * Wraps the later pipeline steps to time each request. The endpoint key is resolved and a start
 * timestamp taken before calling next, and the call is recorded in a finally block so requests
 * that throw are counted too.
 */
namespace DorviLia.FC.ProvisioningAPI.Helpers;

public sealed class WebCallMetricsMiddleware
{
    private readonly RequestDelegate _next;

    public WebCallMetricsMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        WebCallMetrics webCallMetrics,
        IWebCallEndpointKeyResolver endpointKeyResolver)
    {
        WebCallEndpointKey endpointKey = endpointKeyResolver.Resolve(context);
        long startTimestamp = webCallMetrics.StartTimestamp();

        try
        {
            await _next(context);
        }
        finally
        {
            // Read after the rest of the pipeline has run, so a tenant id set during the request,
            // as GetToken does, is included.
            string tenantId = context.Items["TenantId"]?.ToString();
            int statusCode = context.Response?.StatusCode ?? 0;

            webCallMetrics.RecordCompletedCall(
                endpointKey,
                startTimestamp,
                tenantId,
                statusCode);
        }
    }
}
