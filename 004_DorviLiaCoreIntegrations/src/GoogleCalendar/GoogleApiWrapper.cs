/*
 * Base class for Google API wrappers: it chooses an authentication mode and builds the initializer
 * that derived classes pass to Google client services. A non-empty user refresh token selects
 * OAuth2 user credentials, which also need a client id and secret. Otherwise a service-account key
 * JSON is checked in the constructor and later used to impersonate the actOnBehalfOf user.
 * Credentials and initializers send their HTTP traffic through ClientFactory, which uses a proxy
 * when one with an address is given and a logging handler otherwise. Derived classes call
 * GetInitializer each time they create a service, so a new credential is built for every service.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Calendar.v3;
using Google.Apis.Admin.Directory.directory_v1;
using Google;
using Google.Apis.Http;
using Google.Apis.Services;
using System.Net;
using System;
using System.Linq;
using DorviLia.Core.Library;
using Microsoft.Extensions.Logging;
using IHttpClientFactory = Google.Apis.Http.IHttpClientFactory;

namespace DorviLia.Core.Integrations.GoogleCalendar;

public class GoogleApiWrapper
{
    /// <summary>
    /// Read when a user credential or an initializer is built, so replacing it with
    /// SetClientFactory affects only objects created afterwards.
    /// </summary>
    protected IHttpClientFactory ClientFactory;
    private readonly ILogger _logger;
    private readonly string _actOnBehalfOf;
    private readonly string _serviceAccountKeyJson;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _userAccountRefreshToken;
    /// <summary>
    /// Set only in service-account mode (no refresh token). In user mode it stays false, and
    /// GetCredential never reaches the service-account path.
    /// </summary>
    private readonly bool _hasValidKeyFile = false;
    /// <summary>
    /// Page size that derived classes use for list requests.
    /// </summary>
    protected const int _maxApiPageSize = 50;

    protected string ApplicationName { get; }


    /// <summary>
    /// Default service-account scopes: send Gmail, full calendar and events access, and read-only
    /// directory calendar resources. The key check uses them, and so does any credential request
    /// that names no usable scope.
    /// </summary>
    private readonly string[] _serviceAccountScopes =
    {
            GmailService.Scope.GmailSend, CalendarService.Scope.Calendar, CalendarService.Scope.CalendarEvents,
            DirectoryService.Scope.AdminDirectoryResourceCalendarReadonly
    };

    protected GoogleApiWrapper(ILogger logger, string appName, string actOnBehalfOf, string serviceAccountKeyJson, string clientId, string clientSecret, string userAccountRefreshToken,
        WebProxy proxy)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ApplicationName = appName;
        _actOnBehalfOf = actOnBehalfOf;
        _serviceAccountKeyJson = serviceAccountKeyJson;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _userAccountRefreshToken = userAccountRefreshToken;
        // A proxy without an Address is treated as no proxy, and the logging factory is used.
        if (proxy != null && proxy.Address != null)
        {
            ClientFactory = new ProxyHttpClientFactory(proxy);
        }
        else
        {
            ClientFactory = new LoggingHttpClientFactory();
        }

        // An empty or null refresh token means service-account mode, so the key JSON must pass
        // ValidateKeyFile or construction throws.
        if (string.IsNullOrEmpty(userAccountRefreshToken))
        {
            _hasValidKeyFile = ValidateKeyFile();
            if (!_hasValidKeyFile)
            {
                throw new Exception("Failing to start Google API");
            }
        }
        else if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
        {
            // User mode only checks here that a client id and secret are present. No request is
            // made to Google while the object is constructed.
            throw new Exception("Missing google client id/secret");
        }
    }
    public void SetClientFactory(IHttpClientFactory clientFactory)
    {
        ClientFactory = clientFactory;
    }

    public virtual string GetAPIVersion()
    {
        return string.Empty;
    }

    /// <summary>
    /// Checks only that the JSON parses into a credential and accepts the default scopes. No token
    /// is requested. Errors are logged and turned into false instead of being thrown.
    /// </summary>
    private bool ValidateKeyFile()
    {
        try
        {
            if (string.IsNullOrEmpty(_serviceAccountKeyJson))
            {
                _logger.LogError("Google Service Account file is not set in configuration.");
                return false;
            }

            // The result is discarded; the call runs only so that a bad key raises an exception
            // here.
            GoogleCredential.FromJson(_serviceAccountKeyJson).CreateScoped(_serviceAccountScopes);

            return true;
        }
        catch (System.Exception exception)
        {
            _logger.LogError(exception, "Could not authenticate using Google Service Account");
            return false;
        }
    }
    /// <summary>
    /// The scope argument affects only service-account credentials; the user-credential path
    /// ignores it.
    /// </summary>
    public ICredential GetCredential(string scope = null)
    {
        // Determine authentication method:
        // - If user refresh token is provided → OAuth2 user credentials
        if (!string.IsNullOrEmpty(_userAccountRefreshToken))
        {
            return GetUserCredential();
        }

        return GetServiceAccountCredential(scope);
    }

    /// <summary>
    /// Builds OAuth2 user credentials from the stored refresh token. The TokenResponse holds no
    /// access token, so the credential must obtain one through the flow using the refresh token.
    /// Missing settings throw one at a time, in the order token, id, secret.
    /// </summary>
    public UserCredential GetUserCredential()
    {
        if (string.IsNullOrEmpty(_userAccountRefreshToken))
        {
            throw new Exception("Missing google user account refresh token");
        }

        if (string.IsNullOrEmpty(_clientId))
        {
            throw new Exception("Missing google client id");
        }

        if (string.IsNullOrEmpty(_clientSecret))
        {
            throw new Exception("Missing google client secret");
        }

        // Giving ClientFactory to the flow makes token requests use the same proxy or logging
        // handler as the API calls.
        return new UserCredential(new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer()
        {
            ClientSecrets = new ClientSecrets { ClientId = _clientId, ClientSecret = _clientSecret },
            HttpClientFactory = ClientFactory
        }), null, new TokenResponse { RefreshToken = _userAccountRefreshToken });
    }

    /// <summary>
    /// GetCredential passes a single string, so a null scope arrives here as a one-element array
    /// containing null, not as a null array.
    /// </summary>
    private ServiceAccountCredential GetServiceAccountCredential(params string[] scope)
    {
        // Also throws in user mode, where the key is never checked. GetCredential avoids this path
        // whenever a refresh token exists.
        if (!_hasValidKeyFile)
        {
            throw new Exception("You need to supply a service account key file from google in .json format");
        }

        // An array whose entries are all empty falls back to the defaults. For example,
        // GetCredential(GmailSend) gives only the Gmail send scope, and GetCredential() gives all
        // four default scopes.
        string[] scopes = scope is { Length: > 0 } && !scope.All(string.IsNullOrEmpty)
            ? scope
            : _serviceAccountScopes;

        // CreateWithUser makes the service account act as _actOnBehalfOf. The key JSON is parsed
        // again on every call.
        var credential = GoogleCredential.FromJson(_serviceAccountKeyJson)
            .CreateWithUser(_actOnBehalfOf)
            .CreateScoped(scopes);

        // The as-cast yields null instead of throwing if the underlying credential is not a
        // ServiceAccountCredential.
        return credential.UnderlyingCredential as ServiceAccountCredential;
    }

    /// <summary>
    /// Calls GetCredential each time, so every service built from the result gets its own
    /// credential.
    /// </summary>
    protected BaseClientService.Initializer GetInitializer(string scope=null)
    {
        ICredential credential = GetCredential(scope);
        return new BaseClientService.Initializer()
        {
            HttpClientInitializer = credential,
            ApplicationName = ApplicationName,
            HttpClientFactory = ClientFactory
        };
    }
}
