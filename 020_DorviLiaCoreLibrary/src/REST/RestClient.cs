using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DorviLia.Core.Library.REST;

/// <summary>
/// Synchronous REST calls that never throw: failures come back as a RestResponse with IsSuccess
/// false, the status code (500 when no response arrived) and the error text.
/// </summary>
public class RestClient
{
    private readonly ILogger _logger;
    private readonly int _timeoutMs;
    private readonly bool _suppressLog;

    public RestClient(ILogger logger, int timeoutMs, bool suppressLog)
    {
        _logger = logger;
        _timeoutMs = timeoutMs;
        _suppressLog = suppressLog;
    }

    /// <summary>
    /// Blank user names send no credentials. A proxy with no Address is ignored.
    /// </summary>
    public RestResponse Post(Uri url, string userName, string password, string body, string contentType,
        Dictionary<string, string> headers, WebProxy proxy)
    {
        var result = new RestResponse();
        try
        {
            var handler = LoggingHttpRequestHandler.WithDefaultHandler();
            var innerHandler = (HttpClientHandler)handler.InnerHandler!;
            if (proxy != null && proxy.Address != null)
            {
                innerHandler.Proxy = proxy;
                innerHandler.UseProxy = true;
            }
            if (!string.IsNullOrWhiteSpace(userName))
            {
                innerHandler.Credentials = new NetworkCredential(userName, password);
            }

            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(_timeoutMs) };
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            if (!_suppressLog) _logger.JalviviaDebug($"POST {url}");

            // Sent through SendAsync so the handler's STIG outbound-IP logging runs; the call still blocks.
            using var response = client.SendAsync(request).GetAwaiter().GetResult();
            result.ResponseCode = response.StatusCode;
            result.IsSuccess = response.IsSuccessStatusCode;
            result.Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            foreach (var header in response.Headers)
            {
                result.Headers[header.Key] = string.Join(",", header.Value);
            }

            if (!result.IsSuccess)
            {
                result.ErrorMessage = string.IsNullOrWhiteSpace(result.Body) ? response.ReasonPhrase ?? string.Empty : result.Body;
                if (!_suppressLog) _logger.JalviviaWarning($"POST {url} returned {(int)response.StatusCode} {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.ErrorMessage = ex.Message;
            if (!_suppressLog) _logger.JalviviaError(ex, $"POST {url} failed");
        }
        return result;
    }
}
