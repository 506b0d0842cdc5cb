/*
 * Checks a proxy configuration by sending one GET through it to this service's own ping endpoint
 * under the suite URI, then turns the outcome into a success-or-failure record with a message.
 * Test first validates the configuration and builds a WebProxy, then issues the request, then
 * classifies the response. An authentication barrier counts as success because it shows the
 * request reached the server. Validation problems and exceptions come back as failed results
 * instead of being thrown.
 */
using System.Net;
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Services;

/// <summary>
/// Ok without an argument uses a fixed default message; Failed always sets Success to false.
/// </summary>
public record NetworkProxyTestResult(bool Success, string Message)
{
    public static NetworkProxyTestResult Ok()
    {
        return new NetworkProxyTestResult(true, "Network proxy test succeeded.");
    }

    public static NetworkProxyTestResult Ok(string message)
    {
        return new NetworkProxyTestResult(true, message);
    }

    public static NetworkProxyTestResult Failed(string message)
    {
        return new NetworkProxyTestResult(false, message);
    }
}

public class NetworkProxyTestService : INetworkProxyTestService
{
    private const string _testEndpointPath = "api/network-proxy-test/ping";

    private readonly ExternalUrlSettings _externalUrlSettings;
    private readonly ILogger<NetworkProxyTestService> _logger;

    public NetworkProxyTestService(
        ExternalUrlSettings externalUrlSettings,
        ILogger<NetworkProxyTestService> logger)
    {
        _externalUrlSettings = externalUrlSettings;
        _logger = logger;
    }

    public async Task<NetworkProxyTestResult> Test(NetworkProxyConfig networkProxyConfig, CancellationToken cancellationToken = default)
    {
        // Validation reports only the first problem found and returns before any network call is
        // made.
        if (!TryCreateProxy(networkProxyConfig, out var proxyToTest, out var validationError))
        {
            return NetworkProxyTestResult.Failed(validationError);
        }

        string testEndpointUrl = BuildTestEndpointUrl();

        try
        {
            // Redirects are not followed, so a 3xx pointing at a login page reaches the classifier
            // instead of being replaced by the login page's own response.
            using var handler = new HttpClientHandler
            {
                Proxy = proxyToTest,
                UseProxy = true,
                AllowAutoRedirect = false
            };

            // A request that exceeds the 15-second limit throws, and the catch below turns that
            // into a failed result.
            using var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            using var response = await httpClient.GetAsync(testEndpointUrl, cancellationToken);
            var result = CreateResultFromResponse(response);

            if (result.Success)
            {
                _logger.JalviviaDebug($"Network proxy test succeeded through {proxyToTest.Address} to {testEndpointUrl}");
            }
            else
            {
                _logger.JalviviaWarning(result.Message);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through the token, becomes a failed result
            // whose message includes the exception text.
            var message = $"Network proxy test failed. {ex.Message}";
            _logger.JalviviaError(ex, message);
            return NetworkProxyTestResult.Failed(message);
        }
    }

    /// <summary>
    /// A successful response proves proxy connectivity to the test endpoint.
    ///
    /// An authentication barrier response (401, 403, or a redirect to a login page)
    /// also proves the request reached the server through the configured proxy.
    /// </summary>
    public static NetworkProxyTestResult CreateResultFromResponse(HttpResponseMessage response)
    {
        // Any 2xx status passes directly.
        if (response.IsSuccessStatusCode)
        {
            return NetworkProxyTestResult.Ok();
        }

        if (IsAuthenticationBarrierResponse(response))
        {
            return NetworkProxyTestResult.Ok(
                "Network proxy reached the server. The test endpoint was blocked by authentication before ConfigV2 could respond.");
        }

        return NetworkProxyTestResult.Failed(
            $"Network proxy test failed. The test endpoint returned HTTP {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    private static bool IsAuthenticationBarrierResponse(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
        {
            return true;
        }

        // Only 3xx responses that carry a Location header are examined further. For example, a 302
        // to ".../login?return=..." passes, while a 302 elsewhere, a 404 or a 500 fails with the
        // status code and reason phrase in the message.
        int statusCode = (int)response.StatusCode;
        if (statusCode < 300 || statusCode > 399 || response.Headers.Location == null)
        {
            return false;
        }

        var locationValue = response.Headers.Location.ToString();
        // Each check is a case-insensitive substring test on the whole Location value, so a match
        // in the host or the query string also counts.
        return locationValue.Contains("keycloak", StringComparison.OrdinalIgnoreCase)
            || locationValue.Contains("signin-oidc", StringComparison.OrdinalIgnoreCase)
            || locationValue.Contains("login", StringComparison.OrdinalIgnoreCase);
    }

    private string BuildTestEndpointUrl()
    {
        string suiteUri = _externalUrlSettings.SuiteUri.ToString().TrimEnd('/');
        return $"{suiteUri}/{_testEndpointPath}";
    }

    private static bool TryCreateProxy(NetworkProxyConfig networkProxyConfig, out WebProxy proxy, out string validationError)
    {
        // proxy is left null on every false return, so callers must check the return value before
        // using it.
        proxy = null!;
        validationError = string.Empty;

        if (string.IsNullOrWhiteSpace(networkProxyConfig.ServerAddress))
        {
            validationError = "Server Address is required before testing the network proxy.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(networkProxyConfig.ServerPort))
        {
            validationError = "Port is required before testing the network proxy.";
            return false;
        }

        // The address must parse as an absolute URI with a non-empty host and an http or https
        // scheme. Text without a scheme fails this check.
        if (!Uri.TryCreate(networkProxyConfig.ServerAddress, UriKind.Absolute, out var proxyAddress) ||
            string.IsNullOrWhiteSpace(proxyAddress.Host) ||
            (proxyAddress.Scheme != Uri.UriSchemeHttp && proxyAddress.Scheme != Uri.UriSchemeHttps))
        {
            validationError = "Server Address must start with http:// or https://.";
            return false;
        }

        // The port text must parse as an integer from 1 to 65535; "0", "70000" and "abc" are all
        // rejected.
        if (!int.TryParse(networkProxyConfig.ServerPort, out int portNumber) || portNumber is < 1 or > 65535)
        {
            validationError = "Port must be between 1 and 65535.";
            return false;
        }

        var configuredProxyAddress = new UriBuilder(proxyAddress)
        {
            Port = portNumber
        }.Uri;

        proxy = new WebProxy(configuredProxyAddress);
        // Credentials are attached only when a username is set. The stored password is passed
        // through EncryptionHelper.tryDecrypt first.
        if (!string.IsNullOrWhiteSpace(networkProxyConfig.ServerUsername))
        {
            proxy.Credentials = new NetworkCredential(
                networkProxyConfig.ServerUsername,
                EncryptionHelper.tryDecrypt(networkProxyConfig.ServerPassword));
        }

        return true;
    }
}
