/*
 * Static helpers that send one synchronous POST, PUT, GET or DELETE with HttpWebRequest, applying
 * an optional proxy, credentials and a timeout that defaults to 30 seconds. All four share one
 * credential rule: a user name containing "AUTH-TOKEN" in any case is sent as a header name with
 * the password as its value, otherwise the pair becomes a NetworkCredential. Each call prints
 * outbound IPs through LogOutboundIp only after a successful response, and logs then rethrows
 * failures through the given logger.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace DorviLia.Core.Library;

public class WebRequestHelper
{
    // Default timeout of 30 seconds to prevent thread hangs
    private const int defaultTimeoutMs = 30_000;

    public static WebResponse ExecutePOST(string Url, string userName, string password, string Data,
        out string responseText, WebProxy proxy, ILogger logger, string ContentType = "application/x-www-form-urlencoded", 
        Dictionary<string, string> headerKeyValues = null, string token = "", 
        string hostpin = "", int? timeoutMs = defaultTimeoutMs)
    {
        responseText = "";
        try
        {
            var myWebRequest = (HttpWebRequest) WebRequest.Create(Url);

            // Token mode, e.g. userName "X-Auth-Token" with password "abc" sends the header
            // X-Auth-Token: abc and no credentials.
            if (userName != null && userName.ToUpper().Contains("AUTH-TOKEN"))
            {
                myWebRequest.Headers.Add(userName, password);
            }
            else
            {
                // Blank names and "anonymous" in any case send no credentials.
                if (!string.IsNullOrWhiteSpace(userName) && userName.ToLower() != "anonymous")
                {
                    myWebRequest.Credentials = new NetworkCredential(userName, password);
                }
            }

            if (!string.IsNullOrWhiteSpace(token))
            {
                myWebRequest.Headers.Add("token", token);
            }

            if (!string.IsNullOrWhiteSpace(hostpin))
            {
                myWebRequest.Headers.Add("pin", hostpin);
            }

            // The same value limits both the wait for a response and each stream read or write;
            // null keeps HttpWebRequest's own defaults.
            if (timeoutMs.HasValue)
            {
                myWebRequest.Timeout = timeoutMs.Value;
                myWebRequest.ReadWriteTimeout = timeoutMs.Value;
            }

            // A proxy with no Address is ignored, so a placeholder WebProxy leaves the default
            // proxy handling in place.
            if (proxy != null && proxy.Address != null)
            {
                myWebRequest.Proxy = proxy;
                logger.JalviviaDebug($"Connecting to {Url} via proxy");
            }
            else
            {
                logger.JalviviaDebug($"Connecting to {Url}");
            }

            myWebRequest.Method = "POST";
            // KeepAlive off makes each POST use its own connection.
            myWebRequest.KeepAlive = false;

            if (headerKeyValues != null)
            {
                foreach (KeyValuePair<string, string> kv in headerKeyValues)
                {
                    myWebRequest.Headers.Add(kv.Key, kv.Value);
                }
            }

            // ContentLength is the UTF-8 byte count, not the string length, e.g. "é" is one char
            // but two bytes; a null Data throws here.
            byte[] byteArray = Encoding.UTF8.GetBytes(Data);

            myWebRequest.ContentType = ContentType;
            myWebRequest.ContentLength = byteArray.Length;
            // The body must be fully written and the stream closed before GetResponse completes
            // the request.
            Stream requestStream = myWebRequest.GetRequestStream();
            requestStream.Write(byteArray, 0, byteArray.Length);
            requestStream.Close();

            // Non-success status codes surface here as a WebException, handled below.
            var response = myWebRequest.GetResponse();

            Stream responseStream = response.GetResponseStream();
            var reader = new StreamReader(responseStream);
            responseText = reader.ReadToEnd();
            responseStream.Close();

            LogOutboundIp.Log(Url);

            // The body was already read into responseText and its stream closed; the caller owns
            // this response for status and headers.
            return response;
        }
        catch (WebException ex)
        {
            // Status-code failures carry a response whose body replaces the message; network
            // failures keep ex.Message.
            var errorText = ex.Message;
            // Log error before throwing
            if (ex.Response != null)
            {
                using (var errorResponse = ex.Response)
                {
                    var httpResponse = (HttpWebResponse) errorResponse;
                    logger.JalviviaInformation($"Error code: {httpResponse.StatusCode}");
                    using (var data = errorResponse.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        errorText = reader.ReadToEnd();
                    }
                }
            }

            // Thrown from a catch clause, so the catch (Exception) below does not see it: callers
            // get a plain Exception with the server body as message, and only the status code was
            // logged.
            throw new Exception(errorText);
        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex, $"ExecutePOST ({Url})");
            // Non-WebException failures, such as an invalid URL or null Data, are logged as errors
            // and rethrown unchanged.
            throw;
        }
    }

    // ------------------------------------------------------------------------------------------------------------------
    public static WebResponse ExecutePUT(string Url, string userName, string password, string Data, out string responseText, WebProxy proxy, ILogger logger, string ContentType = "application/x-www-form-urlencoded", 
        int? timeoutMs = defaultTimeoutMs)
    {
        responseText = "";
        try
        {
            var myWebRequest = (HttpWebRequest) WebRequest.Create(Url);

            if (userName != null && userName.ToUpper().Contains("AUTH-TOKEN"))
            {
                myWebRequest.Headers.Add(userName, password);
            }
            else
            {
                // Unlike POST, a user named "anonymous" is sent as a real credential here, and
                // there are no token or pin headers.
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    myWebRequest.Credentials = new NetworkCredential(userName, password);
                }
            }

            if (proxy != null && proxy.Address != null)
            {
                myWebRequest.Proxy = proxy;
            }

            if (timeoutMs.HasValue)
            {
                myWebRequest.Timeout = timeoutMs.Value;
                myWebRequest.ReadWriteTimeout = timeoutMs.Value;
            }

            // Keep-alive is left at its default here, unlike POST.
            myWebRequest.Method = "PUT";
            byte[] byteArray = Encoding.UTF8.GetBytes(Data);

            myWebRequest.ContentType = ContentType;
            myWebRequest.ContentLength = byteArray.Length;
            Stream requestStream = myWebRequest.GetRequestStream();
            requestStream.Write(byteArray, 0, byteArray.Length);
            requestStream.Close();

            var response = myWebRequest.GetResponse();
            Stream responseStream = response.GetResponseStream();
            var reader = new StreamReader(responseStream);
            responseText = reader.ReadToEnd();
            responseStream.Close();

            LogOutboundIp.Log(Url);

            return response;
        }
        catch (WebException ex)
        {
            var errorText = ex.Message;
            // Log error before throwing
            if (ex.Response != null)
            {
                using (var errorResponse = ex.Response)
                {
                    var httpResponse = (HttpWebResponse) errorResponse;
                    logger.JalviviaInformation($"Error code: {httpResponse.StatusCode}");
                    using (var data = errorResponse.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        errorText = reader.ReadToEnd();
                    }
                }
            }

            // Logs the server body as a new exception but rethrows the original WebException, so
            // PUT callers keep that type, whose Response has already been disposed.
            logger.JalviviaError(new Exception(errorText), "ExecutePOST (" + Url + ")");
            throw;
        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex, "ExecutePOST (" + Url + ")");
            throw;
        }
    }

    // ------------------------------------------------------------------------------------------------------------------
    public static string ExecuteGET(string url, string userName, string password, WebProxy proxy, ILogger logger, int? timeoutMs = defaultTimeoutMs)
    {
        // Logs failures by default.
        return ExecuteGET(url, userName, password, proxy, logger, true, timeoutMs);
    }

    /// <summary>
    /// logErrors false suppresses logging but still rethrows, for callers that expect some
    /// failures.
    /// </summary>
    public static string ExecuteGET(string url, string userName, string password, WebProxy proxy, ILogger logger, bool logErrors, int? timeoutMs = defaultTimeoutMs)
    {
        try
        {
            var myWebRequest = (HttpWebRequest) WebRequest.Create(url);
            myWebRequest.Method = "GET";

            if (proxy != null && proxy.Address != null)
            {
                myWebRequest.Proxy = proxy;
            }

            if (timeoutMs.HasValue)
            {
                myWebRequest.Timeout = timeoutMs.Value;
                myWebRequest.ReadWriteTimeout = timeoutMs.Value;
            }

            if (userName != null && userName.ToUpper().Contains("AUTH-TOKEN"))
            {
                // Default credentials are turned off so only the token header authenticates.
                myWebRequest.UseDefaultCredentials = false;
                myWebRequest.Headers.Add(userName, password);
            }
            else
            {
                // Without a user name the request carries browser-style Accept, Accept-Language
                // and User-Agent headers.
                if (string.IsNullOrWhiteSpace(userName))
                {
                    myWebRequest.Headers.Add("Accept-Language", "en-US");
                    myWebRequest.Accept = "text/html, application/xhtml+xml, */*";
                    myWebRequest.UserAgent = @"Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                }
                else
                {
                    // The NetworkCredential assigned on the next line replaces the default
                    // credentials this sets.
                    myWebRequest.UseDefaultCredentials = true;
                    myWebRequest.Credentials = new NetworkCredential(userName, password);
                }
            }

            using (var myWebResponse = myWebRequest.GetResponse())
            {
                // The body is decoded as UTF-8 whatever charset the server declares, and the
                // outbound IP is logged before it is read.
                using (var sr = new StreamReader(myWebResponse.GetResponseStream(), Encoding.UTF8))
                {
                    LogOutboundIp.Log(url);
                    return (sr.ReadToEnd());
                }
            }
        }
        catch (Exception ex)
        {
            if (logErrors)
            {
                // A failure whose message contains "404" is logged at debug level without the
                // exception; all others are logged as errors.
                if (ex.Message.Contains("404"))
                {
                    logger.JalviviaDebug("ExecuteGET (" + url + ")\r\n" +ex.Message);
                }
                else
                {
                    logger.JalviviaError(ex, "ExecuteGET (" + url + ")");
                }
            }
            throw;
        }
    } 
    
    
    // ------------------------------------------------------------------------------------------------------------------
    public static void ExecuteDELETE(string url, string userName, string password, WebProxy proxy, ILogger logger, int? timeoutMs = defaultTimeoutMs)
    {
        try
        {
            var myWebRequest = (HttpWebRequest)WebRequest.Create(url);

            if (userName != null && userName.ToUpper().Contains("AUTH-TOKEN"))
            {
                myWebRequest.Headers.Add(userName, password);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    myWebRequest.Credentials = new NetworkCredential(userName, password);
                }
            }

            if (proxy != null && proxy.Address != null)
            {
                myWebRequest.Proxy = proxy;
            }

            if (timeoutMs.HasValue)
            {
                myWebRequest.Timeout = timeoutMs.Value;
                myWebRequest.ReadWriteTimeout = timeoutMs.Value;
            }

            // Every DELETE sends a literal "verify: False" header.
            myWebRequest.Headers.Add("verify", "False");
            myWebRequest.Method = "DELETE";
            // The response is closed unread, so the method returns nothing about it; failing
            // status codes still throw.
            myWebRequest.GetResponse().Close();

            LogOutboundIp.Log(url);
        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex, "ExecuteDELETE (" + url + ")");
            throw;
        }
    }
}
