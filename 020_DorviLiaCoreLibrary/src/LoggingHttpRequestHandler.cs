using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.Core.Library;

/// <summary>
/// DelegatingHandler class that logs the outbound ip of requests when STIG mode is enabled
/// </summary>
public class LoggingHttpRequestHandler : DelegatingHandler
{
    private readonly StigHelper _stigHelper;
    /// <summary>
    /// No InnerHandler is set here; one must be assigned before the first send, or SendAsync
    /// throws.
    /// </summary>
    public LoggingHttpRequestHandler()
    {
        _stigHelper = new StigHelper();
    }

    /// <summary>
    /// Constructor that accepts an http message handler to be executed in innerhandler
    /// </summary>
    /// <param name="innerHandler">http message handler that the incoming request is passed into</param>
    public LoggingHttpRequestHandler(HttpMessageHandler innerHandler)
    {
        _stigHelper = new StigHelper();
        InnerHandler = innerHandler;
    }

    /// <summary>
    /// Revocation is checked only when CERTIFICATE_REVOCATION_CHECK is "true"; otherwise
    /// HttpClientHandler leaves it off.
    /// </summary>
    public static LoggingHttpRequestHandler WithDefaultHandler()
    {
        var defaultHandler = new HttpClientHandler
        {
            CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK")
        };
        
        return new LoggingHttpRequestHandler(defaultHandler);
    }
    
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Checked per request. The IP logging is awaited before the request goes out, so a DNS
        // lookup delays the first request to each host within the hour.
        if (_stigHelper.IsStigModeEnabled())
        {
            await LogOutboundIp.LogAsync(request.RequestUri.Host);
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
