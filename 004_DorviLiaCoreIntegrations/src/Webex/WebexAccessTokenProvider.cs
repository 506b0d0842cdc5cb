/*
 * Caches one OAuth access token per instance and renews it from a fixed refresh token with a
 * retried POST to the access_token endpoint. A single-slot semaphore serialises
 * GetAccessTokenString, so concurrent callers wait and then reuse the token that the first caller
 * stored. The token and its expiry are the only state that changes after construction.
 * RevokeAccessToken clears the token so that the next call fetches a new one.
 */
using Newtonsoft.Json;
using Polly;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Core.Integrations.Webex;

/// <summary>
/// Gets Webex access tokens from the OAuth refresh token of one Webex client ID and keeps the
/// token until shortly before it expires or until it is revoked. One instance per client ID, so
/// refreshes of one client do not revoke each other's tokens.
/// </summary>
public class WebexAccessTokenProvider : IWebexAccessTokenProvider
{
    private readonly IDbConnectionFactory _dbConnectionFactory;
    private readonly Func<HttpClient> _httpClient;
    private readonly ResiliencePipeline<HttpResponseMessage> _retryPipeline;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _refreshToken;
    private readonly string _baseUrl;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
    private string? _accessToken;
    /// <summary>
    /// Set from expires_in when a token is stored. With expires_in 3600 the token is reused for 59
    /// minutes before the next refresh.
    /// </summary>
    private DateTime _expiresUtc;

    public WebexAccessTokenProvider(IDbConnectionFactory dbConnectionFactory, Func<HttpClient> httpClient, ResiliencePipeline<HttpResponseMessage> retryPipeline,
        string clientId, string clientSecret, string refreshToken, string baseUrl, ILogger logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _httpClient = httpClient;
        _retryPipeline = retryPipeline;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _refreshToken = refreshToken;
        _baseUrl = baseUrl;
        _logger = logger;
    }

    public async Task<string> GetAccessTokenString(CancellationToken cancellationToken = default)
    {
        // Awaited outside the try, so a cancellation while waiting throws without releasing a slot
        // that was never taken.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Renewed a minute early so a token does not expire during a request.
            if (_accessToken != null && DateTime.UtcNow < _expiresUtc.AddMinutes(-1))
            {
                return _accessToken;
            }

            var response = await _retryPipeline.ExecuteAsync(async ct =>
            {
                // Built inside the retried delegate so that every attempt sends a new request
                // message, because HttpClient refuses to send the same message twice. The base URL
                // is joined directly, so it needs a trailing slash.
                var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "access_token")
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "grant_type", "refresh_token" },
                        { "client_id", _clientId },
                        { "client_secret", _clientSecret },
                        { "refresh_token", _refreshToken }
                    })
                };
                return await _httpClient().SendAsync(request, ct);
            }, cancellationToken);

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed to get a Webex access token. Details = " + body);
                // A failure status returns null and leaves any earlier token and expiry unchanged.
                return null;
            }

            var token = JsonConvert.DeserializeObject<AccessTokenResponse>(body);
            _accessToken = token?.access_token;
            // A missing expires_in gives zero, so the token already counts as expired and the next
            // call refreshes again.
            _expiresUtc = DateTime.UtcNow.AddSeconds(token?.expires_in ?? 0);
            return _accessToken;
        }
        finally
        {
            _lock.Release();
        }
    }

    public void RevokeAccessToken()
    {
        _accessToken = null;
    }

    private class AccessTokenResponse
    {
        public string access_token { get; set; }
        public long expires_in { get; set; }
    }
}
