/*
 * Wraps the Webex REST API for room devices: paging through devices, reading xAPI status and
 * device configuration, and sending xAPI commands for bookings, calls, microphones, HTTP feedback
 * slots, UI extensions and macros. Every request goes through RetrySecureRequest. It builds a
 * fresh request on each attempt, attaches a bearer token from the access token provider, and sends
 * it through one shared Polly pipeline with an outer retry for rate limiting and an inner retry
 * for exceptions. All public constructors chain into one private constructor, which fixes the base
 * URL, timeout and pipeline and creates the two HttpClients; SetupHttpClientsWithProxy can later
 * replace both clients. Most commands post an anonymous object holding deviceId and usually
 * Arguments, log failures with endpoint details, and some ask the provider to revoke the token
 * when the error body mentions a token.
 */
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Integrations.Webex;
using DorviLia.Core.Library;
using System.Net;
using System.Text;
using DorviLia.Core.Library.Log.ModernLog;
using WebexLogger = Microsoft.Extensions.Logging.ILogger<DorviLia.Core.Integrations.WebexCommands>;

namespace DorviLia.Core.Integrations;

public class WebexCommands
{
    private readonly WebexLogger _logger;
    /// <summary>
    /// Built once in the private constructor and shared by every request. The credential
    /// constructor also hands it to WebexAccessTokenProvider, so token calls get the same retry
    /// behaviour.
    /// </summary>
    private readonly ResiliencePipeline<HttpResponseMessage> _retryPipeline;
    /// <summary>
    /// Timeout for _client only; it becomes 10 seconds when a constructor receives a null
    /// httpTimeout.
    /// </summary>
    private readonly TimeSpan _httpTimeout;
    /// <summary>
    /// Not readonly because SetupHttpClientsWithProxy replaces it. The token provider created in
    /// the credential constructor reads it through the lambda () =&gt; _client, so it always uses
    /// the current client rather than the one that existed at construction.
    /// </summary>
    private HttpClient _client;
    /// <summary>
    /// Used only when RetrySecureRequest is called with longTimeout true, which here is the macro
    /// save and macro remove commands.
    /// </summary>
    private HttpClient _clientLongTimeout;
    /// <summary>
    /// Assigned by the public constructors after the private constructor has run, so it is not yet
    /// set while the pipeline and clients are being built.
    /// </summary>
    private readonly IWebexAccessTokenProvider _accessTokenProvider;
    private readonly IEndpointConfigInformation _webexEndpointInformation;
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Called inside the retry lambda on every attempt, so a retry picks up whatever token the
    /// provider holds at that moment instead of reusing the first one.
    /// </summary>
    public async Task<string> GetAccessTokenString(CancellationToken cancellationToken = default)
    {
        return await _accessTokenProvider.GetAccessTokenString(cancellationToken);
    }

    /// <summary>
    /// If you need to proxy, this should be called immediately before making a call.
    /// </summary>
    /// <param name="proxy"></param>
    public void SetupHttpClientsWithProxy(WebProxy? proxy)
    {
        // Revocation checking is off unless the CERTIFICATE_REVOCATION_CHECK environment variable
        // enables it; the default passed here is false.
        var httpClientHandler = new HttpClientHandler
        {
            CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false)
        };
        // With a null proxy the handler keeps its default proxy behaviour, so this method also
        // resets the clients to a non-factory handler without a custom proxy.
        if (proxy != null)
        {
            httpClientHandler.Proxy = proxy;
        }

        // Both clients are built on this single handler, so they share its connection pool, proxy
        // and revocation setting. Only their timeouts differ.
        LoggingHttpRequestHandler loggingHandler = new(httpClientHandler);
        _client = new HttpClient(loggingHandler)
        {
            Timeout = _httpTimeout
        };
        _client.DefaultRequestHeaders.Add("User-Agent", "DorviLia");

        // The long-timeout client gets 30 seconds on this path, while SetupHttpClients gives it 60
        // seconds.
        _clientLongTimeout = new HttpClient(loggingHandler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _clientLongTimeout.DefaultRequestHeaders.Add("User-Agent", "DorviLia");
    }

    /// <summary>
    /// Called once at the end of the private constructor. Both clients come from the named
    /// "WebexClient" factory registration, so handler settings such as proxies live in that
    /// registration and not here.
    /// </summary>
    private void SetupHttpClients()
    {
        _client = _httpClientFactory.CreateClient("WebexClient");
        _client.Timeout = _httpTimeout;
        _client.DefaultRequestHeaders.Add("User-Agent", "DorviLia");

        _clientLongTimeout = _httpClientFactory.CreateClient("WebexClient");
        // The factory returns a separate HttpClient instance, so setting this timeout does not
        // change _client's timeout.
        _clientLongTimeout.Timeout = TimeSpan.FromSeconds(60);
        _clientLongTimeout.DefaultRequestHeaders.Add("User-Agent", "DorviLia");
    }

    /// <summary>
    /// Credential variant without a timeout; passing null makes the private constructor fall back
    /// to 10 seconds.
    /// </summary>
    public WebexCommands(IDbConnectionFactory dbConnectionFactory, IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, string clientId,
        string clientSecret, string refreshToken,
        bool isFedRamp, WebexLogger logger)
        : this(dbConnectionFactory, webexEndpointInformation, httpClientFactory, clientId, clientSecret, refreshToken, isFedRamp, null, logger)
    {
    }

    /// <summary>
    /// The private constructor runs first, so _baseUrl already reflects isFedRamp and
    /// _retryPipeline exists when they are passed to the new WebexAccessTokenProvider below.
    /// </summary>
    public WebexCommands(IDbConnectionFactory dbConnectionFactory, IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, string clientId,
        string clientSecret, string refreshToken, bool isFedRamp,
        TimeSpan? httpTimeout,
        WebexLogger logger)
        : this(webexEndpointInformation, httpClientFactory, isFedRamp, httpTimeout, logger)
    {
        // Create the access token provider. Only one access token provider should be used per Webex Client ID.
        // This is to prevent token revocations issues during token refreshes.
        _accessTokenProvider = new WebexAccessTokenProvider(dbConnectionFactory, () => _client, _retryPipeline, clientId,
            clientSecret, refreshToken, _baseUrl,
            logger);
    }

    /// <summary>
    /// Takes an existing token provider and passes a null timeout, so the 10 second default
    /// applies.
    /// </summary>
    public WebexCommands(IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, IWebexAccessTokenProvider accessTokenProvider,
        bool isFedRamp,
        WebexLogger logger)
        : this(webexEndpointInformation, httpClientFactory, accessTokenProvider, isFedRamp, null, logger)
    {
    }

    /// <summary>
    /// timeProvider reaches the pipeline builder, so retry delays follow the supplied clock instead
    /// of the system clock.
    /// </summary>
    public WebexCommands(IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, IWebexAccessTokenProvider accessTokenProvider,
        bool isFedRamp, TimeSpan? httpTimeout, WebexLogger logger, TimeProvider? timeProvider = null)
        : this(webexEndpointInformation, httpClientFactory, isFedRamp, httpTimeout, logger, timeProvider)
    {
        _accessTokenProvider = accessTokenProvider;
    }

    /// <summary>
    /// The field initializer runs before any constructor body, and the private constructor may
    /// overwrite it. Every request path is appended directly after the trailing slash.
    /// </summary>
    private readonly string _baseUrl = "https://webexapis.com/v1/";

    /// <summary>
    /// Every public constructor ends up here. Keep the order of steps: SetupHttpClients reads
    /// _httpTimeout, so the timeout must be set before that call.
    /// </summary>
    private WebexCommands(IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, bool isFedRamp, TimeSpan? httpTimeout, WebexLogger logger, TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _httpTimeout = httpTimeout ?? TimeSpan.FromSeconds(10);

        if (isFedRamp)
        {
            // When isFedRamp is true, this different base address replaces the default for every
            // request built from _baseUrl.
            _baseUrl = "https://api-usgov.webex.com/v1/";
        }

        _webexEndpointInformation = webexEndpointInformation;

        // The first strategy added is the outer one. A 429 result passes untouched through the
        // inner exception strategy, which only handles exceptions, and is then retried by the
        // outer one. Each outer retry runs the whole inner strategy again, so the worst case is 5
        // outer attempts × 6 inner attempts.
        _retryPipeline = CreatePipelineBuilder(timeProvider)
            .AddRetry(CreateRateLimitedRetryStrategy())
            .AddRetry(CreateExceptionRetryStrategy())
            .Build();

        SetupHttpClients();
    }

    private static ResiliencePipelineBuilder<HttpResponseMessage> CreatePipelineBuilder(TimeProvider? timeProvider)
    {
        var builder = new ResiliencePipelineBuilder<HttpResponseMessage>();

        // Without a supplied provider, the builder keeps its default TimeProvider.
        if (timeProvider is not null)
        {
            builder.TimeProvider = timeProvider;
        }

        return builder;
    }

    /// <summary>
    /// Retries only HTTP 429 results, up to 4 times, which allows 5 attempts in total. The delay is
    /// the Retry-After header's delta when present, for example Retry-After: 3 waits 3 seconds. A
    /// missing header, or one given as a date (Delta is null), waits 10 seconds.
    /// </summary>
    private RetryStrategyOptions<HttpResponseMessage> CreateRateLimitedRetryStrategy()
    {
        return new RetryStrategyOptions<HttpResponseMessage>
        {
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>().HandleResult(response =>
                response.StatusCode == HttpStatusCode.TooManyRequests),
            MaxRetryAttempts = 4,
            DelayGenerator = arguments =>
                new ValueTask<TimeSpan?>(arguments.Outcome.Result?.Headers?.RetryAfter?.Delta ??
                                         TimeSpan.FromSeconds(10)),
            OnRetry = arguments =>
            {
                // Polly's AttemptNumber starts at zero, so the +1 logs the first retry as attempt
                // 1.
                _logger.JalviviaWarning(
                    $"Rate limited, will retry in {arguments.RetryDelay}. Retry attempt {arguments.AttemptNumber + 1}.");
                return ValueTask.CompletedTask;
            }
        };
    }

    /// <summary>
    /// Retries any exception, including the TaskCanceledException that HttpClient throws on
    /// timeout. The delay is looked up by attempt number: attempt 0 waits 0.5 s, 1 waits 1 s, then
    /// 3 s, 5 s and 10 s. MaxRetryAttempts equals the array length, so the index never goes past 4
    /// and up to 19.5 s is spent waiting before the sixth failure propagates.
    /// </summary>
    private RetryStrategyOptions<HttpResponseMessage> CreateExceptionRetryStrategy()
    {
        TimeSpan[] delays =
        [
            TimeSpan.FromSeconds(0.5),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10)
        ];
        return new RetryStrategyOptions<HttpResponseMessage>
        {
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>().Handle<Exception>(),
            MaxRetryAttempts = delays.Length,
            DelayGenerator = arguments => new ValueTask<TimeSpan?>(delays[arguments.AttemptNumber]),
            OnRetry = arguments =>
            {
                WebexLogger logger = _logger;
                logger.JalviviaWarning(
                    $"Will retry in {arguments.RetryDelay}. Retry attempt {arguments.AttemptNumber + 1}. Exception: {arguments.Outcome.Exception?.Message}");
                return ValueTask.CompletedTask;
            }
        };
    }
    
    /// <summary>
    /// The request message is created inside the lambda because a sent HttpRequestMessage cannot be
    /// sent again. Each attempt gets new content, new headers and a fresh token. An empty
    /// serialisedArguments means no body at all, which is how GET requests are sent.
    /// </summary>
    private async Task<HttpResponseMessage> RetrySecureRequest(string url, string serialisedArguments, HttpMethod httpMethod, bool longTimeout = false, CancellationToken cancellationToken = default)
    {
        return await _retryPipeline.ExecuteAsync(async ct =>
        {
            HttpRequestMessage request = new HttpRequestMessage(httpMethod, url);
            if (!string.IsNullOrEmpty(serialisedArguments))
            {
                // PATCH bodies go out as application/json-patch+json, which
                // ChangeDeviceConfiguration and ActivateIntegration rely on; every other method
                // uses application/json.
                if (httpMethod == HttpMethod.Patch)
                {
                    request.Content = new StringContent(serialisedArguments, System.Text.Encoding.UTF8, "application/json-patch+json");
                }
                else
                {
                    request.Content = new StringContent(serialisedArguments, System.Text.Encoding.UTF8, "application/json");
                }
            }
            request.Headers.Authorization = new("Bearer", await GetAccessTokenString(ct));

            // Only the HTTP client differs between the two branches; the retry pipeline and the
            // cancellation token are the same for both.
            return longTimeout
                ? await _clientLongTimeout.SendAsync(request, ct)
                : await _client.SendAsync(request, ct);
        }, cancellationToken);
    }
    
    private async Task<HttpResponseMessage> RetrySecureRequest(string url, string serialisedArguments, HttpMethod httpMethod, CancellationToken cancellationToken)
    {
        return await RetrySecureRequest(url, serialisedArguments, httpMethod, false, cancellationToken);
    }
    
    /// <summary>
    /// GET requests carry no body and use the normal-timeout client.
    /// </summary>
    private async Task<HttpResponseMessage> RetrySecureGetRequest(string url, CancellationToken cancellationToken = default)
    {
        return await RetrySecureRequest(url, string.Empty, HttpMethod.Get, cancellationToken);
    }

    /// <summary>
    /// Sends the Bookings.List command with fixed Time, Location and Organizer arguments and
    /// returns the parsed result.Booking list. On a non-success status it logs the body with
    /// endpoint details, may revoke the token, and returns null even though the declared type is
    /// non-nullable.
    /// </summary>
    public async Task<List<WebexBooking>> BookingList(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestArgument = new
        {
            deviceId,
            Arguments = new
            {
                Time = 365,
                Location = 0,
                Organizer = 65534
            }
        };
        var content = JsonConvert.SerializeObject(requestArgument);
        var requestUrl = _baseUrl + "xapi/command/Bookings.List";
        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        // The body is read before the status check so that the error branch can log it and scan it
        // for token errors.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to use BookingList. Details = " + body +
                                " .Endpoint = " + _webexEndpointInformation.GetWebexEndpointInformation(deviceId));
            RevokeAccessToken(body);
            return null;
        }

        var booking = JsonConvert.DeserializeObject<WebexBookingsDTO>(body);

        return booking.result.Booking;
    }

    /// <summary>
    /// Asks the provider to revoke the current token only when the body contains "token", compared
    /// case-insensitively in the current culture. For example, a body saying "The access token
    /// expired" triggers revocation, while an empty body or an unrelated error does nothing.
    /// </summary>
    private void RevokeAccessToken(string content)
    {
        if (string.IsNullOrEmpty(content) ||
            !content.Contains("token", StringComparison.CurrentCultureIgnoreCase))
        {
            return;
        }

        _logger.JalviviaInformation("Revoking current access token. Content: " + content);
        _accessTokenProvider.RevokeAccessToken();
    }

    /// <summary>
    /// Reads webexMeetings.Count first, so the list must not be null. An empty list sends
    /// Bookings.Clear instead of a Put. The result is false only on a non-success status. If the
    /// number sent differs from result.Added, the mismatch is logged as an error but true is still
    /// returned; for example, 5 sent and 3 added logs an error and returns true.
    /// </summary>
    public async Task<bool> BookingsPut(string deviceId, List<WebexBookingDTO> webexMeetings, CancellationToken cancellationToken = default)
    {
        if (webexMeetings.Count == 0)
        {
            return await BookingsClear(deviceId, cancellationToken);
        }

        // The bookings travel under Content.AgendaSource, while Arguments is sent as an empty
        // object.
        var requestArgument = new
        {
            deviceId,
            Arguments = new
            {
                
            },
            Content = new
            {
                AgendaSource = webexMeetings
            }
        };
        var content = JsonConvert.SerializeObject(requestArgument);

        var requestUrl = _baseUrl + "xapi/command/Bookings.Put";
        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError($"Failed to run xapi/command/Bookings.Put. Details = {body}. Endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}. Command = {content}");
            RevokeAccessToken(body);
            return false;
        }
        else
        {
            _logger.JalviviaDebug(content);
        }

        var webexBookingsPutResponse = JsonConvert.DeserializeObject<WebexBookingsPutResponse>(body);
        if (webexMeetings.Count != webexBookingsPutResponse.result.Added)
        {
            _logger.JalviviaError($"Booking Put {webexMeetings.Count} bookings but only {webexBookingsPutResponse.result.Added} were set. Endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}. Command = {content}");
        }
        else
        {
            _logger.JalviviaDebug(content);
        }

        return true;
    }

    /// <summary>
    /// Returns true on any success status. Otherwise it logs the body with endpoint details, may
    /// revoke the token, and returns false.
    /// </summary>
    private async Task<bool> BookingsClear(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestArgument = new
        {
            deviceId,
            Arguments = new
            {
            }
        };
        var content = JsonConvert.SerializeObject(requestArgument);

        var requestUrl = _baseUrl + "xapi/command/Bookings.Clear";
        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        _logger.JalviviaError("Failed to clear bookings. Details = " + body + ". Endpoint = " +
                            _webexEndpointInformation.GetWebexEndpointInformation(deviceId));

        RevokeAccessToken(body);

        return false;
    }

    /// <summary>
    /// Pages through room and desk devices 200 at a time and stops at the first page that has no
    /// devices or whose body cannot be parsed. For example, 450 devices take four requests (start
    /// 0, 200, 400, 600); the last returns nothing and ends the loop. The status code is not
    /// checked, so an error body without a Devices list simply ends paging with whatever was
    /// collected so far.
    /// </summary>
    public async Task<List<WebexDeviceDTO>> GetDevices(CancellationToken cancellationToken = default)
    {
        _logger.JalviviaDebug($"Starting {nameof(GetDevices)}");
        var toReturn = new List<WebexDeviceDTO>();

        var hasMoreToGet = true;
        var index = 0;
        while (hasMoreToGet)
        {
            var requestUrl = $"{_baseUrl}devices?type=roomdesk&start={index}&max={200}";
            string body;
            try
            {
                var response = await RetrySecureGetRequest(requestUrl, cancellationToken);
                body = await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (Exception e)
            {
                _logger.JalviviaError("Failed to GetDevices: " + e.Message);
                // Exceptions reach this catch only after the retry pipeline has given up; they are
                // logged and rethrown unchanged.
                throw;
            }

            var dtoList = SafeDeserializeObject<WebexDevicesDTO>(body);
            if (dtoList?.Devices?.Count > 0)
            {
                _logger.JalviviaDebug($"Got {dtoList.Devices.Count} devices");
                toReturn.AddRange(dtoList.Devices);
                index += 200;
            }
            else
            {
                hasMoreToGet = false;
            }
        }

        return toReturn;
    }

    /// <summary>
    /// The status code is not checked. A body that fails to parse yields null through
    /// SafeDeserializeObject.
    /// </summary>
    public async Task<WebexDeviceDTO> GetDevice(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "devices/" + deviceId;
        var response = await RetrySecureGetRequest(requestUrl, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        return SafeDeserializeObject<WebexDeviceDTO>(body);
    }
    
    /// <summary>
    /// Swallows every deserialisation exception and returns default(T), which is null for reference
    /// types, so callers must treat null as "no usable data".
    /// </summary>
    private T? SafeDeserializeObject<T>(string dto)
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(dto);
        }
        catch
        {
            // To catch for instance if Webex sends no room analytics response for the device
            return default;
        }
    }

    /// <summary>
    /// Unlike GetStatus, key is inserted without URL encoding, the status code is not checked, and
    /// JSON errors from DeserializeObject propagate to the caller.
    /// </summary>
    public async Task<T> GetDeviceConfiguration<T>(string deviceId, string key, CancellationToken cancellationToken = default)
    {
        var requestUrl = $"{_baseUrl}deviceConfigurations?deviceId={deviceId}&key={key}";
        var response = await RetrySecureGetRequest(requestUrl, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        return JsonConvert.DeserializeObject<T>(body);
    }

    /// <summary>
    /// Returns a three-way result: true when the status contains RoomAnalytics, false when a failed
    /// request's message contains "unauthorized" in any case, and null for other failures. A
    /// failure body that does not parse as WebexMessageDTO, or that has no message, makes this
    /// throw instead of returning.
    /// </summary>
    public async Task<bool?> CheckForSensors(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/status?deviceId=" + deviceId + "&name=RoomAnalytics.*";
        var response = await RetrySecureGetRequest(requestUrl, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // Sensor plus is a feature in beta mode and not all endpoints will have this in the near future. Here we make sure
            // the failure is caused by this or not. Webex does not give another unique error.
            if (JsonConvert.DeserializeObject<WebexMessageDTO>(body).message.ToLower().Contains("unauthorized"))
            {
                return false;
            }

            return null;
        }

        var roomAnalytics = JsonConvert.DeserializeObject<WebexRoomAnalyticsDTO>(body);

        return roomAnalytics.result.RoomAnalytics != null;
    }

    /// <summary>
    /// Info: https://roomos.cisco.com/xapi/Status.HttpFeedback
    /// </summary>
    /// <param name="deviceId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<WebexHttpFeedbackDTO> GetHttpFeedbackSlots(string deviceId, CancellationToken cancellationToken = default)
    {
        // Uses the status wildcard httpfeedback[*].*, so one request returns every feedback slot.
        // Like GetStatus, it yields null on failure.
        return await GetStatus<WebexHttpFeedbackDTO>("httpfeedback[*].*", deviceId, cancellationToken);
    }

    /// <summary>
    /// Info: https://roomos.cisco.com/xapi/Command.HttpFeedback.Deregister
    /// </summary>
    /// <param name="deviceId"></param>
    /// <param name="feedbackSlot"></param>
    /// <param name="cancellationToken"></param>
    public async Task DeregisterHttpFeedbackSlot(string deviceId, int feedbackSlot, CancellationToken cancellationToken = default)
    {
        // A failure is logged and may revoke the token, but the method neither throws nor returns
        // a flag, so callers cannot tell whether deregistration worked.
        var requestUrl = _baseUrl + "xapi/command/HttpFeedback.Deregister";
        var request = new
        {
            deviceId,
            Arguments = new
            {
                FeedbackSlot = feedbackSlot
            }
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);

        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to deregister HttpFeedbackSlot. Details = " + body + ". Endpoint = " +
                                _webexEndpointInformation.GetWebexEndpointInformation(deviceId));

            RevokeAccessToken(body);
        }
    }

    /// <summary>
    /// Info: https://roomos.cisco.com/xapi/Command.HttpFeedback.Register
    /// </summary>
    /// <param name="deviceId"></param>
    /// <param name="feedback"></param>
    /// <param name="cancellationToken"></param>
    public async Task SetHttpFeedbackSlot(string deviceId, HttpFeedback feedback, CancellationToken cancellationToken = default)
    {
        // Registers the slot from the feedback object's ServerUrl, FeedbackSlot and Expressions.
        // Failures are handled as in DeregisterHttpFeedbackSlot: logged, possibly revoking the
        // token, and invisible to the caller.
        var requestUrl = _baseUrl + "xapi/command/HttpFeedback.Register";
        var request = new
        {
            deviceId,
            Arguments = new
            {
                ServerUrl = feedback.ServerUrl,
                FeedbackSlot = feedback.FeedbackSlot,
                Expressions = feedback.Expressions
            }
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);

        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to set HttpFeedbackSlot. Details = " + body + ". Endpoint = " +
                                _webexEndpointInformation.GetWebexEndpointInformation(deviceId));

            RevokeAccessToken(body);
        }
    }

    public async Task<RoomAnalyticsDTO> GetSensorData(string deviceId, CancellationToken cancellationToken = default)
    {
        return await GetStatus<RoomAnalyticsDTO>("RoomAnalytics.*", deviceId, cancellationToken);
    }

    /// <summary>
    /// The command is URL-encoded, so brackets in wildcards survive the query string; for example
    /// httpfeedback[*].* becomes httpfeedback%5B*%5D.* and * stays as is. deviceId is not encoded.
    /// On a non-success status the body is never read, the token is not revoked, and default(T) is
    /// returned.
    /// </summary>
    public async Task<T> GetStatus<T>(string command, string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = $"{_baseUrl}xapi/status?deviceId={deviceId}&name={WebUtility.UrlEncode(command)}";
        var response = await RetrySecureGetRequest(requestUrl, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError($"GetStatus: {command} failed. Endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}");
            return default(T);
        }

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        // If webex doesn't support the command, it may send an unexpected error message back
        return SafeDeserializeObject<T>(body);
    }

    /// <summary>
    /// Sends the dial command with the URI as Number. Only the status code decides the result; the
    /// body is not read and the token is never revoked.
    /// </summary>
    public async Task<bool> ConnectToMeeting(string deviceId, string dialInUri, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/command/dial";
        var request = new
        {
            deviceId,
            Arguments = new
            {
                Number = dialInUri
            }
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed on dial-in to " + dialInUri +
                                " from endpoint = " + _webexEndpointInformation.GetWebexEndpointInformation(deviceId));
            return false;
        }

        return true;
    }
    
    public async Task<bool> DisconnectFromMeeting(string deviceId, string callId, CancellationToken cancellationToken = default)
    {
        // Here CallId sits at the top level of the body beside deviceId, not inside an Arguments
        // object as in the other commands.
        var requestUrl = _baseUrl + "xapi/command/call.disconnect";
        var request = new
        {
            deviceId,
            CallId = callId
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to disconnect endpoint = "
                                + _webexEndpointInformation.GetWebexEndpointInformation(deviceId) +
                                " from call with callId: " + callId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The body holds only deviceId, with no Arguments object. Success is judged from the status
    /// code alone.
    /// </summary>
    public async Task<bool> MuteEndpointMicrophones(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/command/audio.microphones.mute";
        var request = new
        {
            deviceId
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        _logger.JalviviaError("Failed to mute microphones on endpoint = " +
                            _webexEndpointInformation.GetWebexEndpointInformation(deviceId));
        return false;
    }
    
    public async Task<bool> UnmuteEndpointMicrophones(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/command/audio.microphones.unmute";
        var request = new
        {
            deviceId
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to unmute microphones on endpoint = " +
                                _webexEndpointInformation.GetWebexEndpointInformation(deviceId));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null on a non-success status or when the response has no Call list. Otherwise only
    /// Call[0] is mapped, so with two active calls the second one is ignored.
    /// </summary>
    public async Task<CallStatus?> GetEndpointCallStatus(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/status?deviceId=" + deviceId + "&name=call[*].*";

        var response = await RetrySecureGetRequest(requestUrl, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to get call status for endpoint = " + _webexEndpointInformation.GetWebexEndpointInformation(deviceId));
            return null;
        }

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var dtoResponse = JsonConvert.DeserializeObject<CurrentCallsDTO>(content);

        if (dtoResponse?.result?.Call == null) return null;

        return new CallStatus
        {
            CallId = dtoResponse.result.Call[0].id.ToString(),
            Status = dtoResponse.result.Call[0].Status,
            URI = dtoResponse.result.Call[0].CallbackNumber
        };
    }
    
    /// <summary>
    /// After a failed request it still reads and parses the body. The result is true only when Mute
    /// is exactly "On" (case-sensitive), and a null at any level of the parsed response gives
    /// false.
    /// </summary>
    public async Task<bool> IsEndpointMuted(string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/status?deviceId=" + deviceId + "&name=audio.microphones.mute";

        var response = await RetrySecureGetRequest(requestUrl, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to get microphones mute status for endpoint = " + _webexEndpointInformation.GetWebexEndpointInformation(deviceId));
        }

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var dtoResponse = JsonConvert.DeserializeObject<MicrophoneMuteStatus>(content);
        
        return dtoResponse?.Result?.Audio?.Microphones?.Mute == "On";
    }

    /// <summary>
    /// Each entry is a JSON string holding Name and Content for one active macro, not a bare name,
    /// because IncludeContent is "True". On failure it returns an empty list and logs the body at
    /// trace level.
    /// </summary>
    public async Task<List<string?>> GetMacroNames(string deviceId, CancellationToken cancellationToken = default)
    {
        var macros = new List<string?>();
        var requestUrl = _baseUrl + "xapi/command/macros.macro.get";
        var request = new
        {
            deviceId,
            Arguments = new
            {
                IncludeContent = "True"
            }
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.JalviviaError($"Failed to get macro names, status code \"{response.StatusCode}\" on endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}");
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.JalviviaTrace(errorContent);
            return macros;
        }

        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        var dtoResponse = JsonConvert.DeserializeObject<Macros.MacrosDto>(responseContent);

        // if the macro is not active, we get null objects, so just filter to the active
        if (dtoResponse.Result.Macro != null)
        {
            foreach (var macro in dtoResponse.Result.Macro.Where(m => m.Active))
            {
                var macroNameAndContent = new
                {
                    Name = macro.Name,
                    Content = macro.Content
                };

                macros.Add(JsonConvert.SerializeObject(macroNameAndContent));
            }
        }

        return macros;
    }

    /// <summary>
    /// turnOn maps to "On" or "Off" for the HttpFeedback.TlsVerify configured value. The error text
    /// is logged only at debug level, inside ChangeDeviceConfiguration.
    /// </summary>
    public async Task<bool> ChangeTlsVerify(bool turnOn, string deviceId, CancellationToken cancellationToken = default)
    {
        const string value = "On";
        var error = "Failed change TLS verify to " + (turnOn ? "enable" : "disable") + " on endpoint with webex ID: " + deviceId;
        
        return await ChangeDeviceConfiguration("HttpFeedback.TlsVerify/sources/configured/value",
            turnOn ? value : "Off", error, deviceId, cancellationToken);
    }
    
    /// <summary>
    /// Uses the 60 second long-timeout client, or 30 seconds after SetupHttpClientsWithProxy. Any
    /// non-success status, 400 included, returns false.
    /// </summary>
    public async Task<bool> RemoveMacroFromEndpoint(string macroName, string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/command/macros.macro.remove";
        var request = new
        {
            deviceId,
            Arguments = new
            {
                Name = macroName
            }
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, true, cancellationToken);
        if (response.StatusCode == HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
        {
            _logger.JalviviaError($"Failed to remove macro \"{macroName}\", status code \"{response.StatusCode}\" from endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes a panel by PanelId using the normal-timeout client, and returns false for any
    /// non-success status.
    /// </summary>
    public async Task<bool> RemoveUiExtensionFromEndpoint(string panelId, string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "xapi/command/UserInterface.Extensions.Panel.remove";
        var request = new
        {
            deviceId,
            Arguments = new
            {
                PanelId = panelId
            }
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, cancellationToken);
        if (response.StatusCode == HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
        {
            _logger.JalviviaError("Failed to remove UI Extension \"" + panelId + "\" from endpoint = " +
                                _webexEndpointInformation.GetWebexEndpointInformation(deviceId));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sends one replace operation as a PATCH, which RetrySecureRequest encodes as
    /// application/json-patch+json. For example, path Macros.Mode/sources/configured/value with
    /// value On enables macros. A failure is logged at debug level only and returns false.
    /// </summary>
    private async Task<bool> ChangeDeviceConfiguration(string path, string value, string errorMessage, string deviceId, CancellationToken cancellationToken = default)
    {
        var requestUrl = _baseUrl + "deviceConfigurations?deviceId=" + deviceId;
        var request = new
        {
            op = "replace", 
            path = path, 
            value = value
        };
        var content = JsonConvert.SerializeObject(request);

        var response = await RetrySecureRequest(requestUrl, content, HttpMethod.Patch, cancellationToken);
        if (response.StatusCode == HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
        {
            _logger.JalviviaDebug(errorMessage);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Discards ChangeDeviceConfiguration's result, so callers continue even if enabling or
    /// disabling macros failed.
    /// </summary>
    private async Task ChangeMacroConfiguration(bool enable, string deviceId, CancellationToken cancellationToken = default)
    {
        var error = "Failed to " + (enable ? "enable" : "disable") + " macros on endpoint with webex ID: " + deviceId;

        await ChangeDeviceConfiguration("Macros.Mode/sources/configured/value", 
            enable ? "On" : "Off", error, deviceId, cancellationToken);
    }

    /// <summary>
    /// Runs four steps in order: enable macro mode, save the script (long timeout), activate it by
    /// name, then restart the macro runtime. Activation needs the saved macro, and the restart runs
    /// last so the runtime loads it. Any failed step from save onward returns false, except the
    /// tolerated save failure noted below.
    /// </summary>
    public async Task<bool> PushMacroToEndpoint(string macroScript, string macroName, string deviceId, CancellationToken cancellationToken = default)
    {
        await ChangeMacroConfiguration(true, deviceId, cancellationToken);

        var requestUrl = _baseUrl + "xapi/command/macros.macro.save";
        var request = new
        {
            deviceId,
            Arguments = new
            {
                Name = macroName
            },
            Content = macroScript
        };
        var content = JsonConvert.SerializeObject(request);

        var saveResponse = await RetrySecureRequest(requestUrl, content, HttpMethod.Post, true, cancellationToken);
        string body = await saveResponse.Content.ReadAsStringAsync(cancellationToken);
        if (saveResponse.StatusCode == HttpStatusCode.BadRequest || !saveResponse.IsSuccessStatusCode)
        {
            // A save that fails only with "No response from Macro Runtime" (exact, case-sensitive
            // match) is treated as usable, and the flow continues to activation.
            if (!body.Contains("Command Failed: No response from Macro Runtime"))
            {
                _logger.JalviviaError($"Failed to push macro \"{macroName}\", status code \"{saveResponse.StatusCode}\" to endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}");
                _logger.JalviviaTrace(body);
                return false;
            }
        }

        // Activate
        var activateUrl = _baseUrl + "xapi/command/macros.macro.activate";
        var activateRequest = new
        {
            deviceId,
            Arguments = new
            {
                Name = macroName
            }
        };
        var activateContent = JsonConvert.SerializeObject(activateRequest);

        var activateResponse = await RetrySecureRequest(activateUrl, activateContent, HttpMethod.Post, cancellationToken);
        if (activateResponse.StatusCode == HttpStatusCode.BadRequest || !activateResponse.IsSuccessStatusCode)
        {
            _logger.JalviviaError($"Failed to activate macro \"{macroName}\", status code \"{activateResponse.StatusCode}\" on endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}");
            body = await activateResponse.Content.ReadAsStringAsync(cancellationToken);
            _logger.JalviviaTrace(body);
            return false;
        }

        // Restart
        var uriRestart = _baseUrl + "xapi/command/macros.runtime.restart";
        var requestRestart = new
        {
            deviceId,
        };
        var contentRestart = JsonConvert.SerializeObject(requestRestart);
        var restartResponse = await RetrySecureRequest(uriRestart, contentRestart, HttpMethod.Post, cancellationToken);
        if (restartResponse.StatusCode == HttpStatusCode.BadRequest || !restartResponse.IsSuccessStatusCode)
        {
            _logger.JalviviaError($"Failed to restart macro runtime, status code \"{restartResponse.StatusCode}\" on endpoint = {_webexEndpointInformation.GetWebexEndpointInformation(deviceId)}");
            body = await restartResponse.Content.ReadAsStringAsync(cancellationToken);
            _logger.JalviviaTrace(body);
            return false;
        }

        return true;
    }

    /// <summary>
    /// appUrl is used as the complete URL without _baseUrl, but the bearer token is still attached.
    /// The status code is not checked, and an unparseable body yields null.
    /// </summary>
    public async Task<IntegrationManifest> GetManifestInformation(string appUrl, CancellationToken cancellationToken = default)
    {
        // The appURL should be included in the <CustomWebExMeetingsApp.Manifest.URL> Xconfiguration
        var response = await RetrySecureGetRequest(appUrl, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        return SafeDeserializeObject<IntegrationManifest>(body);
    }
    
    /// <summary>
    /// This will activate the WebexMeetings Companion app on the endoint
    /// </summary>
    /// <param name="appUrl"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> ActivateIntegration(string appUrl, CancellationToken cancellationToken = default)
    {
        var request = new
        {
            status = "completed"
        };
        var content = JsonConvert.SerializeObject(request);

        try
        {
            var response = await RetrySecureRequest(appUrl, content, HttpMethod.Patch, cancellationToken);
            if (response.StatusCode == HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed to activate Webex integration: " + response.ReasonPhrase);
                throw new Exception("Failed to activate Webex integration: " + response.ReasonPhrase);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError("Failed to activate Webex integration " + appUrl + ", " + e.Message);
            throw new Exception($"Failed to activate Webex integration: {e}");
        }

        return true;
    }
}
