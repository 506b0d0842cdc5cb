/*
 * Checks a license API key by asking the license service for a license and then checking the
 * result. It reads the proxy settings from config first. Every outcome, including exceptions,
 * comes back as a LicenseApiKeyValidationResult.
 */
using System.Net;
using Microsoft.Extensions.Logging;

using DorviLia.Core.Library.Log;

namespace DorviLia.Appliance.Core.Library.Config;

public class GatsbyLicenseApiKeyValidator : ILicenseApiKeyValidator
{
    private readonly IConfigReader _configReader;
    private readonly IVersionInfo _versionInfo;
    private readonly IGatsbyLicenseService _gatsbyLicenseService;
    private readonly ILogger<GatsbyLicenseApiKeyValidator> _logger;

    public GatsbyLicenseApiKeyValidator(
        IConfigReader configReader,
        IVersionInfo versionInfo,
        IGatsbyLicenseService gatsbyLicenseService,
        ILogger<GatsbyLicenseApiKeyValidator> logger)
    {
        _configReader = configReader;
        _versionInfo = versionInfo;
        _gatsbyLicenseService = gatsbyLicenseService;
        _logger = logger;
    }

    public LicenseApiKeyValidationResult Validate(string apiKey)
    {
        try
        {
            WebProxy? proxy = null;
            try
            {
                // The config is read directly each time, not taken from the background
                // subscription, so the proxy reflects the settings at call time.
                proxy = WebProxyFactory.CreateWebProxyForUpgradeService(_configReader.GetConfigDirect());
            }
            catch (Exception ex)
            {
                // A failed config read only costs the proxy. The request is still made without
                // one.
                _logger.LogWarning(ex, "Failed to read configuration for license proxy settings. Continuing validation without proxy.");
            }

            // No domains are sent. The version comes from IVersionInfo.
            var licenseRequestResult = _gatsbyLicenseService.RequestLicense(
                apiKey,
                _versionInfo.GetVersion(),
                "",
                proxy
            );

            if (!licenseRequestResult.IsSuccessful)
            {
                return LicenseApiKeyValidationResult.Failure(licenseRequestResult.ErrorMessage);
            }

            var license = licenseRequestResult.License;
            if (license is null)
            {
                return LicenseApiKeyValidationResult.Failure("The provided API key did not return a valid license.");
            }

            // A license that expired before now is refused. For example, an ExpireAt one second in
            // the past fails even though the key was accepted.
            if (license.ExpireAt < DateTime.UtcNow)
            {
                return LicenseApiKeyValidationResult.Failure("The provided API key returned an expired license.");
            }

            return LicenseApiKeyValidationResult.Success(license);
        }
        catch (Exception exception)
        {
            // Any exception, including one thrown by the license request, becomes a failure result
            // carrying its message. Nothing escapes to the caller.
            _logger.LogError(exception, "License API key validation failed.");
            return LicenseApiKeyValidationResult.Failure($"Failed to validate license API key. {exception.Message}");
        }
    }
}
