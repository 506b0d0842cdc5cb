/*
 * Activates a Webex workspace integration from a signed activation code and lists the account's
 * Webex video devices. ActivateWorkspace reads the token payload without checking it to learn the
 * region, app URL and key id. It fetches the matching public key through GetPublicKey, whose host
 * comes from GetRegionSpecificJwks or the fixed FedRAMP host, rebuilds an ECDSA key and verifies
 * the token. It then activates the integration through WebexCommands and requires a completed
 * provisioning state. GetWebexDevices turns devices that have a primary SIP URL into new, disabled
 * video system view models. A supplied proxy is applied to each outbound client.
 */
using System.Security.Cryptography;
using Jose;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.Webex;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Services;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.Webex;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Config.Library.Utils;

public class WebexIntegrationManager  : IWebexIntegrationManager
{
    private readonly IDbConnectionFactory _dbConnectionFactory;
    private readonly IEndpointConfigInformation _webexEndpointInformation;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<WebexIntegrationManager> _logger;
    private readonly ILoggerFactory _loggerFactory;

    public WebexIntegrationManager(IDbConnectionFactory dbConnectionFactory, IEndpointConfigInformation webexEndpointInformation, IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _webexEndpointInformation = webexEndpointInformation;
        _httpClientFactory = httpClientFactory;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<WebexIntegrationManager>();
        
    }



    /// <summary>
    /// Returns the refresh token, region, app URL, manifest version and the passed client secret;
    /// every failure surfaces as an Exception with a short message.
    /// </summary>
    public async Task<Webex2ActivationResponse> ActivateWorkspace(string clientId, string clientSecret, string jwt, System.Net.WebProxy proxy = null, bool isFedramp = false)
    {
        string body;
        //1 verify JWT signature
        try
        {
            // JWT.Payload only decodes the payload and does not check the signature; it is used to
            // choose which key to fetch, and JWT.Decode below does the verification.
            body = (Jose.JWT.Payload(jwt));
        }
        catch (Exception e)
        {
            // Any malformed token gets the same message, and the inner exception is not kept.
            throw new Exception("Activation Code is invalid");
        }

        if (!string.IsNullOrWhiteSpace(body))
            _logger.JalviviaDebug("Webex info JWT body received (" + body.Length + " characters)");

        var jwtBody = Newtonsoft.Json.JsonConvert.DeserializeObject<JwtBody>(body);
        var region = jwtBody.region;
        var appUrl = jwtBody.appUrl;
        var kid = (Jose.JWT.Headers(jwt)["kid"]).ToString();
        _logger.JalviviaInformation($"Get public key. Using region: {region}, kid {kid} , proxy address: {proxy?.Address?.Host ?? "NA"}");
        var jwtPublicKey = await GetPublicKey(region, kid, proxy,isFedramp);
        // Null covers both a failed HTTP status and a key set that lacks this kid.
        if (jwtPublicKey == null)
        {
            throw new Exception("Could not verify the Activation Code as public key not found");
        }

        var x = jwtPublicKey.x;
        var y = jwtPublicKey.y;

        _logger.JalviviaDebug("Public key x = " + x);
        _logger.JalviviaDebug("Public key y = " + y);

        // x and y are the base64url-encoded coordinates of the public point, as in a JWK.
        var xArray = Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlDecode(x);
        var yArray = Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlDecode(y);


        string json;
        ECDsa ecdsa;
        // Defaults to P-256; P-384 and P-521 are matched after trimming and upper-casing, and any
        // other crv also falls back to P-256. Example: " p-384" selects nistP384.
        ECCurve curve = ECCurve.NamedCurves.nistP256;
        if ((jwtPublicKey.crv.ToUpper().Trim() == "P-384")) {
            curve = ECCurve.NamedCurves.nistP384;
        } else if (jwtPublicKey.crv.ToUpper().Trim() == "P-521") {
            curve = ECCurve.NamedCurves.nistP521;
        }
        try
        {
            // The key is built from the public point only, so it can verify but not sign.
            ecdsa = ECDsa.Create(
                new ECParameters
                {
                    Curve = curve,
                    Q = new ECPoint
                    {
                        X = xArray,
                        Y = yArray
                    }
                }
            );
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Could not create the public key");
            throw new Exception("Could not create the public key");
        }

        try
        {
            // JWT.Decode checks the signature with this key and returns the payload; a wrong key
            // or an altered token throws.
            json = JWT.Decode(jwt, ecdsa);
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Could not verify the Activation Code with public key");

            throw new Exception("Could not verify the Activation Code with public key");
        }

        // refreshToken comes from the verified payload, while region and appUrl in the response
        // come from the first read of the same token.
        var js = JsonConvert.DeserializeObject<JwtBody>(json);
        var refreshToken = js.refreshToken;
        

        // Built per call from the caller's client credentials and the refresh token taken from the
        // verified payload.
        var webexCommands = new WebexCommands(_dbConnectionFactory, _webexEndpointInformation, _httpClientFactory, clientId, clientSecret, refreshToken, isFedramp, _loggerFactory.CreateLogger<WebexCommands>()); 
        if(proxy != null)
            webexCommands.SetupHttpClientsWithProxy(proxy);
        
        try
        {
            var activate = await webexCommands.ActivateIntegration(js.appUrl);
            // A false result and a thrown error both end in the same "Could not activate the
            // integration" exception.
            if (!activate)
            {
                throw new Exception("Could not activate the integration");
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Could not activate the integration");
            throw new Exception("Could not activate the integration");
        }
        
        var manifestInfo = await webexCommands.GetManifestInformation(js.appUrl);

        // Compared case-insensitively; any state other than completed fails the activation.
        if (manifestInfo.ProvisioningState.ToLower() != "completed")
        {
            throw new Exception("Could not activate the integration. ProvisioningState was " +
                                manifestInfo.ProvisioningState);
        }

        var response = new Webex2ActivationResponse
        {
            refreshToken = refreshToken,
            region = region,
            appUrl = appUrl,
            manifestVersion = manifestInfo.ManifestVersion,
            webexClientSecret = clientSecret
        };

        return response;
    }

    /// <summary>
    /// Each call yields fresh view models with a new GUID as UniqueId, so ids differ between calls
    /// for the same device.
    /// </summary>
    public async Task<List<VideoSystemViewModel>> GetWebexDevices(string clientId, string clientSecret, string refreshToken, System.Net.WebProxy? proxy = null, bool isFedRamp = false)
    {
        // Extended timeout for reregistration scenarios
        var timeout = TimeSpan.FromSeconds(30);
        // Unlike ActivateWorkspace, this passes an explicit 30-second timeout to WebexCommands.
        var webexCommands = new WebexCommands(_dbConnectionFactory, _webexEndpointInformation, _httpClientFactory, clientId, clientSecret, refreshToken, isFedRamp, timeout, _loggerFactory.CreateLogger<WebexCommands>());
        if (proxy != null)
            webexCommands.SetupHttpClientsWithProxy(proxy);

        var devices = await webexCommands.GetDevices();

        List<VideoSystemViewModel> vms = new List<VideoSystemViewModel>();

        foreach (var device in devices)
        {
            // Extract just the version number from the Software field
            string softwareVersion = device.Software;
            // Look for the version number after the device model name (usually after a space)
            var versionPattern = @"\s(?<versionnumber>(\d+\.)*\d+)\s";
            // The pattern needs whitespace on both sides: "Model 11.2.3 build" yields 11.2.3,
            // while a version at the very end with no trailing space leaves Software unchanged.
            if (System.Text.RegularExpressions.Regex.IsMatch(softwareVersion, versionPattern))
            {
                softwareVersion = System.Text.RegularExpressions.Regex.Match(softwareVersion, versionPattern).Groups["versionnumber"].Value;
            }

            // Only include devices that have a PrimarySipUrl (device/video systems, not RoomOS desktop clients)
            if (!string.IsNullOrEmpty(device.PrimarySipUrl))
            {
                vms.Add(new VideoSystemVM
                {
                    UniqueId = Guid.NewGuid().ToString(),
                    Username = string.Empty,
                    Password = string.Empty,
                    IPAddress = "https://" + device.Ip,
                    Enabled = false,
                    Type = "1",
                    EndpointType = EndpointTypes.RpioWebex,
                    Protocol = string.Empty,
                    SoftwareVersion = softwareVersion, // Use the extracted version number
                    SerialNumber = device.Serial,
                    DialOption = "1",
                    URI = device.PrimarySipUrl,
                    Connected = true,
                    Aliases = device.SipUrls,
                    DhcpTracking = false,
                    PeopleCountTracking = true,
                    WebexDeviceId = device.Id,
                    WebexWorkspaceId = device.WorkspaceId ?? string.Empty,
                    WebexPersonId = device.PersonId ?? string.Empty,  // Stored for grouping by PersonId
                    WebexDeviceName = device.DisplayName ?? string.Empty
                });
            }
        }

        return vms;
    }





    /// <summary>
    /// Returns null on a non-success status or an unknown kid; network errors and timeouts are
    /// rethrown, wrapped with the URL.
    /// </summary>
    private async Task<JwtPublicKey?> GetPublicKey(string region, string kid, System.Net.WebProxy proxy, bool isFedramp)
    {
        string webexRegion = GetRegionSpecificJwks(region);

        var activationUrl = "https://xapi-" + webexRegion + ".wbx2.com/xapi/api/apps/jwks";
        // FedRAMP replaces the region-based host with one fixed host, so region only matters for
        // non-FedRAMP activations.
        if (isFedramp)
        {
            activationUrl = "https://xapi.gov.ciscospark.com/jwks";
        }
        
        _logger.JalviviaDebug($"isFedramp: {isFedramp}. URL used for public key:  {activationUrl}");
        
        HttpClient client;
        // With a proxy, a dedicated client is built so the proxy applies; revocation checking
        // follows CERTIFICATE_REVOCATION_CHECK and defaults to false.
        if (proxy != null)
        {
            var httpClientHandler = new HttpClientHandler
            {
                CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false),
                Proxy = proxy
            };
            var loggingHandler = new LoggingHttpRequestHandler(httpClientHandler);
            // true lets the client dispose the handler chain when the client itself is disposed.
            client = new HttpClient(loggingHandler, true);
        }
        else
        {
            client = _httpClientFactory.CreateClient("WebexClient");
        }

        // 10-second limit on the key fetch, set on whichever client was chosen.
        client.Timeout = TimeSpan.FromSeconds(10);

        var content = string.Empty;
        try
        {
            using var response = await client.GetAsync(activationUrl);
            // The body is read before the status is checked, but it is only parsed on success.
            content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Could not load public key from " + activationUrl);
                return null;
            }
        }
        catch (Exception e)
        {
            throw new Exception("Could not load public key from " + activationUrl, e);
        }

        

        var jwtPublicKeys = JsonConvert.DeserializeObject<JwtPublicKeys>(content);

        // Checking with Any first keeps First from throwing when the kid is absent.
        if (!jwtPublicKeys.keys.Any(k => k.kid == kid))
        {
            _logger.JalviviaError(kid + " not found in public key at " + activationUrl);
            return null;
        }

        return jwtPublicKeys.keys.First(k => k.kid == kid);
    }
    
    private string GetRegionSpecificJwks(string region)
    {
        _logger.JalviviaDebug("Getting JWKS for region: " + region);
        // "a" is the default for every region not matched below; matching is a case-insensitive
        // prefix test. Example: "US-WEST-2" gives "r", "eu-central-1" gives "k", "ap-south-1"
        // gives "a".
        string jws = "a";
        if (region.ToLower().StartsWith("us-west"))
        {
            jws = "r";
        }
        else if (region.ToLower().StartsWith("eu-central"))
        {
            jws = "k";
        }
        
        return jws;
    }
}
