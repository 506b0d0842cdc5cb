/*
 * Requests a license for an API key from a license server and reduces the response to a success
 * flag, an error message and the parsed license. Each request creates a client, checks the HTTP
 * status, validates the returned key and then parses it.
 */
using System.Net;
using Microsoft.Extensions.Logging;

using DorviLia.Core.Library;
using DorviLia.DalroTra.Client;
using DorviLia.DalroTra.Enums;

namespace DorviLia.Appliance.Core.Library.Config;

/// <summary>
/// IsSuccessful defaults to false. ErrorMessage stays empty on success, and License is set only on
/// success.
/// </summary>
public sealed class GatsbyLicenseRequestResult
{
    public bool IsSuccessful { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public DorviLia.DalroTra.Models.DorviLiaLicense? License { get; init; }
}

public class GatsbyLicenseService : IGatsbyLicenseService
{
    /// <summary>
    /// Server address used by the one-argument constructor.
    /// </summary>
    private static readonly Uri DefaultLicenseServerUri = new("https://licensing.example/gatsby/api/v3/");

    private readonly ILogger<GatsbyLicenseService> _logger;
    private readonly Uri _licenseServerUri;

    public GatsbyLicenseService(ILogger<GatsbyLicenseService> logger)
        : this(logger, DefaultLicenseServerUri)
    {
    }

    /// <summary>
    /// Lets callers point the service at another license server.
    /// </summary>
    public GatsbyLicenseService(ILogger<GatsbyLicenseService> logger, Uri licenseServerUri)
    {
        _logger = logger;
        _licenseServerUri = licenseServerUri;
    }

    public GatsbyLicenseRequestResult RequestLicense(string apiKey, string versionNumber, string domains = "", WebProxy? proxy = null)
    {
        // A new client is built for each request, with API request logging turned off.
        var gatsbyClient = new GatsbyClient(_licenseServerUri, apiKey, _logger, logApiRequests: false);
        LogOutboundIp.Log(_licenseServerUri.ToString());
        var additionalLicenseInfo = new Dictionary<string, string>
        {
            { "linux-distro", "container" }
        };
        // A null domains argument is replaced by an empty string before the call.
        var response = gatsbyClient.RequestLicenseV3(1, domains ?? string.Empty, ProductTypeIDs.CE, versionNumber, additionalLicenseInfo, false, proxy);

        // Every status other than OK fails. A blank server error message is replaced by a generic
        // one.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            return new GatsbyLicenseRequestResult
            {
                ErrorMessage = string.IsNullOrWhiteSpace(response.ErrorMessage)
                    ? "The provided API key could not be validated."
                    : response.ErrorMessage
            };
        }

        // Both the validation failure and the parse failure give the same message, so callers
        // cannot tell which step rejected the key.
        if (!gatsbyClient.ValidateExistingLicense(response.LicenseKey))
        {
            return new GatsbyLicenseRequestResult
            {
                ErrorMessage = "The provided API key did not return a valid license."
            };
        }

        var license = gatsbyClient.ParseLicense(response.LicenseKey);
        if (license is null)
        {
            return new GatsbyLicenseRequestResult
            {
                ErrorMessage = "The provided API key did not return a valid license."
            };
        }

        return new GatsbyLicenseRequestResult
        {
            IsSuccessful = true,
            License = license
        };
    }
}
