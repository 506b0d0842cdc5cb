/*
 * Tests stored Google credentials by building a user credential, forcing a token refresh, then
 * listing at most one calendar resource through the Admin Directory API behind the calendar proxy.
 * Success marks the passed connection Connected. Any exception, including a refused refresh,
 * becomes a failed ConnectionTestResult whose simple message is prefixed for display.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations.GoogleCalendar;

namespace DorviLia.ConfigV2.Helpers;

public class GoogleConnectionTestHelper : IGoogleConnectionTestHelper
{
    private GoogleRefreshTokenFetcher _googleRefreshTokenFetcher;
    private ILogger<GoogleConnectionTestHelper> _logger;
    private IConfigV2WebProxyFactory _webProxyFactory;
    private const string ApplicationName = "Acme JOIN";
    /// <summary>
    /// "my_customer" is the Directory API alias for the account the credential belongs to.
    /// </summary>
    private const string Customer = "my_customer";

    public GoogleConnectionTestHelper(GoogleRefreshTokenFetcher googleRefreshTokenFetcher, ILogger<GoogleConnectionTestHelper> logger, IConfigV2WebProxyFactory webProxyFactory)
    {
        _googleRefreshTokenFetcher = googleRefreshTokenFetcher;
        _logger = logger;
        _webProxyFactory = webProxyFactory;
    }

    public async Task<ConnectionTestResult> TestGoogleCredentials(GoogleCalendarWithUserAccount googleConnection)
    {
        var result = new ConnectionTestResult();
        try
        {
            _logger.LogInformation("Testing Google connection");
            var proxy = _webProxyFactory.CreateWebProxyForCalendar();
            var credential = _googleRefreshTokenFetcher.CreateUserCredential(googleConnection);

            // A refresh that returns false without throwing is turned into an exception, so it
            // takes the same failure path as network or auth errors.
            var tokenRefreshed = await credential.RefreshTokenAsync(CancellationToken.None);
            if (!tokenRefreshed)
            {
                throw new InvalidOperationException("Google token refresh failed.");
            }
            
            // The proxy-aware HttpClient factory routes API traffic through the calendar proxy,
            // while the credential, as HttpClientInitializer, attaches the access token to each
            // request.
            var initializer = new Google.Apis.Services.BaseClientService.Initializer
            {
                HttpClientFactory = new ProxyHttpClientFactory(proxy),
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName
            };
            
            using var directoryService =
                new DirectoryService(initializer);

            //Exercise some API to validate the credentials
            var request = directoryService.Resources.Calendars.List(Customer);
            // One result is enough because only whether the call succeeds matters; the response is
            // never inspected.
            request.MaxResults = 1;

            var response = await request.ExecuteAsync();

            googleConnection.Connected = true;
            result.ConnectionSuccess = true;
        }
        catch (Exception e)
        {
            _logger.JalviviaDebug("Failed to connect to Google connection. Exception message: " + e.Message);
            result.ConnectionSuccess = false;
            result.ErrorMessage = e.Message;
            result.SimpleErrorMessage = "Failed to connect to Google: " + e.Message;
            result.FullException = e;
        }
        return result;
    }
}
