/*
 * Works out the public URLs the configuration site needs for its auth cookie path and its OpenID
 * Connect sign-in and sign-out callbacks. The base comes from the SUITE_URL environment variable
 * when it is set. Otherwise it uses the configured IP address, the machine's own address or
 * localhost:5002, served over https under /configv2. Redirect URIs set in configuration override
 * the derived ones, and the authority, client id and secret pass through as configured.
 */
using Microsoft.Extensions.Configuration;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Network;

namespace DorviLia.ConfigV2.Helpers;

public class ExternalUrlSettingsResolver
{
    private const string _defaultOpenIdConnectCallbackPath = "/signin-oidc";
    private const string _defaultOpenIdConnectSignedOutCallbackPath = "/signout-callback-oidc";

    private readonly IConfiguration _configuration;
    private readonly IConfigReader _configReader;

    public ExternalUrlSettingsResolver(IConfiguration configuration, IConfigReader configReader)
    {
        _configuration = configuration;
        _configReader = configReader;
    }

    public ExternalUrlSettings Resolve()
    {
        var configuredSuiteUrl = Environment.GetEnvironmentVariable("SUITE_URL");
        Uri suiteUri;
        string suiteBaseUrl;

        if (!string.IsNullOrWhiteSpace(configuredSuiteUrl))
        {
            // new Uri throws on a value that is not an absolute URI, so a malformed SUITE_URL
            // makes Resolve fail rather than fall back.
            suiteUri = new Uri(configuredSuiteUrl);
            suiteBaseUrl = BuildExternalBaseUrl(suiteUri);
        }
        else
        {
            var configuredIpAddress = _configReader.GetConfigDirect()
                .GetSingleConfiguration<string>(Appliance.Core.Library.Config.ConfigIds.IpAddress);
            var hostOrIpAddress = !string.IsNullOrWhiteSpace(configuredIpAddress)
                ? configuredIpAddress.Trim()
                : NetworkHelper.GetMyIpAddress();

            if (string.IsNullOrWhiteSpace(hostOrIpAddress))
            {
                hostOrIpAddress = "localhost:5002";
            }

            suiteBaseUrl = $"https://{NetworkHelper.WrapIPv6Address(hostOrIpAddress)}";
            suiteUri = new Uri($"{suiteBaseUrl}/configv2");
        }

        var authCookiePath = suiteUri.AbsolutePath == "/" ? "/" : suiteUri.AbsolutePath.TrimEnd('/');

        var openIdConnectRedirectUri = _configuration["Authentication:OpenIdConnect:RedirectUri"]
            ?? BuildExternalUri(suiteUri, _defaultOpenIdConnectCallbackPath);
        var openIdConnectPostLogoutRedirectUri = _configuration["Authentication:OpenIdConnect:PostLogoutRedirectUri"]
            ?? BuildExternalUri(suiteUri, _defaultOpenIdConnectSignedOutCallbackPath);

        return new ExternalUrlSettings(
            suiteUri,
            suiteBaseUrl,
            authCookiePath,
            _defaultOpenIdConnectCallbackPath,
            openIdConnectRedirectUri,
            _defaultOpenIdConnectSignedOutCallbackPath,
            openIdConnectPostLogoutRedirectUri,
            _configuration["Authentication:OpenIdConnect:Authority"],
            _configuration["Authentication:OpenIdConnect:ClientId"],
            _configuration["Authentication:OpenIdConnect:ClientSecret"]);
    }

    private static string BuildExternalBaseUrl(Uri baseUri)
    {
        var appPath = baseUri.AbsolutePath.TrimEnd('/');
        return baseUri.GetLeftPart(UriPartial.Authority) + appPath;
    }

    private static string BuildExternalUri(Uri baseUri, string path)
    {
        var appPath = baseUri.AbsolutePath.TrimEnd('/');
        var normalizedPath = path.TrimStart('/');
        return baseUri.GetLeftPart(UriPartial.Authority) + appPath + "/" + normalizedPath;
    }
}

public record ExternalUrlSettings(
    Uri SuiteUri,
    string SuiteBaseUrl,
    string AuthCookiePath,
    string OpenIdConnectCallbackPath,
    string OpenIdConnectRedirectUri,
    string OpenIdConnectSignedOutCallbackPath,
    string OpenIdConnectPostLogoutRedirectUri,
    string? OpenIdConnectAuthority,
    string? OpenIdConnectClientId,
    string? OpenIdConnectClientSecret);
