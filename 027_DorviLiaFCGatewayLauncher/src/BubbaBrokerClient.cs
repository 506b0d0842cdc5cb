/*
 * Launches one media gateway container per call and waits until it reports that it is ready.
 * RunBubbaGateway reserves a port range and builds an environment file from the request, Unleash
 * feature flags, the launcher's own environment variables and host files. It stages certificates
 * and a splash screen in a per-instance directory, assembles the volume mounts, and asks the
 * Podman API client to run the container. It then polls that directory for a bubbasip_ready file,
 * kills the container if the configured timeout passes, and emits a start-duration telemetry
 * event. Every value goes through one of two quoting helpers so that each line keeps its literal
 * value when the file is read as shell assignments. The constructor may start a PAC file server,
 * which Dispose stops, and it reads the splash screen folder listing once.
 */
using Docker.DotNet.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Unleash;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.FeatureFlags;
using static DorviLia.Appliance.Core.Library.FixOwnership;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library;
using DorviLia.FC.GatewayLauncher.Helpers;
using DorviLia.FC.Library.Apis.Podmanapi;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using DorviLia.Core.Library.Appliance;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.GatewayLauncher;

public partial class BubbaBrokerClient : IBubbaBrokerClient, IDisposable
{
    readonly ILoggerFactory _loggerFactory;
    readonly ILogger<BubbaBrokerClient> _logger;
    readonly Config _config;

    /// <summary>
    /// Host directory that holds the per-instance shared log folders. Its parent directory is the
    /// base for the trusted root, local certificate and CRL cache mounts.
    /// </summary>
    readonly string _gatewaySharedDir;
    /// <summary>
    /// Written into every container as SERVER_ZONE and tagged on the telemetry event. It is DEFAULT
    /// when the variable is unset or blank.
    /// </summary>
    readonly string _gatewayServerZone;
    /// <summary>
    /// Upper bound for the bubbasip_ready polling loop in RunBubbaGateway. When it is exceeded, the
    /// container is killed.
    /// </summary>
    readonly int _getGatewayTimeoutSeconds;
    
    /// <summary>
    /// Folder names resolved under the parent of _gatewaySharedDir. They are bind-mounted into the
    /// container as trusted roots and as the .NET cryptography CRL cache.
    /// </summary>
    private const string _trustedRootCertsFolder = "trusted_root_certs"; 
    private const string _crlCacheFolder = ".crl_cache"; 

    /// <summary>
    /// Fallback values written as ZOOM_* entries when the matching process variable is unset or
    /// whitespace only (see GetEnvironmentVariableOrDefault).
    /// </summary>
    private const string _defaultZoomSdkKey = "ZOOM_SDK_KEY_PLACEHOLDER";
    private const string _defaultZoomSdkSecret = "ZOOM_SDK_SECRET_PLACEHOLDER";
    private const string _defaultZoomGovSdkKey = "ZOOM_GOV_SDK_KEY_PLACEHOLDER";
    private const string _defaultZoomGovSdkSecret = "ZOOM_GOV_SDK_SECRET_PLACEHOLDER";

    /// <summary>
    /// Hands out port ranges between 55000 and 56000. Each call reserves _portsPerGatewayCall
    /// ports, and the range's minPort is what RunBubbaGateway returns.
    /// </summary>
    private readonly PortManager _portManager;
    private const int _portsPerGatewayCall = 20;
    /// <summary>
    /// Stays null when no PAC file exists at construction time. In that case
    /// CreateRuntimevarsContent writes PAC_FILE_URL as NULL.
    /// </summary>
    private readonly PacFileLocalServer? _pacFileServer;
    private readonly IPodmanapiClient _podmanapiclient;
    private readonly ICallTelemetrySink _callTelemetrySink;
    /// <summary>
    /// Filled once in the constructor, so splash images added to the folder later are not seen by
    /// this instance.
    /// </summary>
    private readonly List<string> _splashScreensPaths;
    private readonly CertificateLoader _certificateLoader;
    private readonly SplashScreenDiskCache _splashScreenDiskCache;
    /// <summary>
    /// Controls whether the theme-derived disk cache is consulted as the second splash screen
    /// source.
    /// </summary>
    private readonly bool _loadSplashScreenFromTheme;
    private readonly IUnleash _unleash;

    /// <summary>
    /// Reads process environment once. GATEWAY_SHARED_DIR is required and throws when missing or
    /// empty. GET_GATEWAY_TIMEOUT_SECONDS falls back to 25 when blank or not an integer: "abc"
    /// gives 25 and "40" gives 40.
    /// </summary>
    public BubbaBrokerClient(Config config, IPodmanapiClient podmanclient,
        ICallTelemetrySink callTelemetrySink,
        IThemeManager themeManager,
        CertificateLoader certificateLoader,
        SplashScreenDiskCache splashScreenDiskCache,
        ILoggerFactory loggerFactory,
        IUnleash unleash)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<BubbaBrokerClient>();

        string? gatewayShared = Environment.GetEnvironmentVariable("GATEWAY_SHARED_DIR");
        if (string.IsNullOrEmpty(gatewayShared))
        {
            throw new Exception("The environment variable GATEWAY_SHARED_DIR was not set");
        }
        _gatewaySharedDir = gatewayShared;

        // Get timeout from environment variable, default to 25 seconds
        string? timeoutSecondsEnv = Environment.GetEnvironmentVariable("GET_GATEWAY_TIMEOUT_SECONDS");
        // Any integer is accepted as the timeout. "0" makes the ready wait time out on its first
        // check, because Elapsed is already above zero.
        if (!string.IsNullOrWhiteSpace(timeoutSecondsEnv) && int.TryParse(timeoutSecondsEnv, out int timeoutSeconds))
        {
            _getGatewayTimeoutSeconds = timeoutSeconds;
        }
        else
        {
            _getGatewayTimeoutSeconds = 25; // Default to 25 seconds
        }

        string? serverZone = Environment.GetEnvironmentVariable("SERVER_ZONE");
        if (string.IsNullOrWhiteSpace(serverZone))
        {
            serverZone = "DEFAULT";
        }
        _gatewayServerZone = serverZone;

        _podmanapiclient = podmanclient;
        _callTelemetrySink = callTelemetrySink;

        // The PAC server listens on port 8082 and starts only if the configured file exists now.
        // Its running state is read again for each call when PAC_FILE_URL is built.
        if (File.Exists(config.PacFileFullpath))
        {
            // Initialize local HTTP server for PAC file
            _pacFileServer = new PacFileLocalServer(config.PacFileFullpath, 8082);
            _logger.JalviviaInformation("Starting PAC file Server");
            _pacFileServer.Start();
        }



        // This has to run after _logger is assigned, because the folder scan logs through it.
        _splashScreensPaths = GetAllSplashScreenPaths();
        _config = config;
        _portManager = new PortManager(new PortHelper(), 55000, 56000);
        _certificateLoader = certificateLoader;
        _splashScreenDiskCache = splashScreenDiskCache;
        // Defaults to true, so theme-derived splash screens are used unless
        // GATEWAYLAUNCHER_USE_THEME_SPLASHSCREEN turns them off.
        _loadSplashScreenFromTheme = EnvironmentVariable.GetBool("GATEWAYLAUNCHER_USE_THEME_SPLASHSCREEN", true);
        _unleash = unleash;
    }

    /// <summary>
    /// Step order matters here. The port range is reserved before the environment text is built,
    /// because BGW_PORT_START/END come from it. The instance directory is created before the splash
    /// copy and before the file write. The certificate steps both append to the text and fill
    /// filesToCreate, which travels with the run arguments. The method returns the first port of
    /// the reserved range and throws on container warnings or on timeout.
    /// </summary>
    public async Task<int> RunBubbaGateway(CreateGatewayContent gatewayContent, string instanceId,
        float gatewayCpuCap, CpuAllocation? alloc)
    {
        // Captured before any work, so container_start.ms covers environment building, the
        // container start and the whole ready wait.
        var started = DateTimeOffset.UtcNow;
        List<string> sharedVolumes = new List<string>();

        // In debug builds, any local bubbajs or bubbamedia folder is bind-mounted at the same path
        // inside the container, written as "path:path".
        if (Basic.IsInDebug())
        {
            // If in debug, mount bubbajs and bubbamedia from the host.
            // This is only intended to be used by the developers.
            // If you are testing GatewayLauncher, please build bubba instead.
            _logger.JalviviaDebug("[" + gatewayContent.SIPCallId +
                                "] Running the gatewaylauncher in debug, will check for local bubbajs and bubbamedia files.");
            if (Directory.Exists(GatewayLauncherPathHelper.BubbaJsPath))
            {
                _logger.JalviviaDebug($"[{gatewayContent.SIPCallId}] Found local files under {GatewayLauncherPathHelper.BubbaJsPath}, running BubbaJS from outside the container");
                sharedVolumes.Add(GatewayLauncherPathHelper.BubbaJsPath + ":" + GatewayLauncherPathHelper.BubbaJsPath);
            }

            if (Directory.Exists(GatewayLauncherPathHelper.BubbaMediaPath))
            {
                _logger.JalviviaDebug($"[{gatewayContent.SIPCallId}] Found local files under {GatewayLauncherPathHelper.BubbaMediaPath}, running BubbaMedia from outside the container");

                sharedVolumes.Add(GatewayLauncherPathHelper.BubbaMediaPath + ":" +
                                  GatewayLauncherPathHelper.BubbaMediaPath);
            }

        }

        // For example, instance "5005551212_abc" on host "node1" gives
        // InitialContainerLogPath/5005551212_abc_node1. The container is expected to write
        // bubbasip_ready into this directory.
        string instanceDir = GetInstanceDir(instanceId);
        string instanceRuntimevar = Path.Combine(instanceDir, "envs.txt");

        // Reserved before any file work because BGW_PORT_START and BGW_PORT_END in the environment
        // text are taken from this range.
        PortRange portRange = _portManager.FindFirstAvailablePortRangeThreadSafe(_portsPerGatewayCall, _logger);

        string runtimevarsContent = CreateRuntimevarsContent(gatewayContent, instanceId, portRange);

        // The 0777 mode is set only when the directory is created here. A directory that already
        // exists keeps whatever mode it has.
        if (!Directory.Exists(instanceDir))
        {
            Directory.CreateDirectory(instanceDir);
            Chmod.Set(_loggerFactory, instanceDir,
                "0777"); //Fix owneship of the folder to be able to create files in it from inside the container
        }

        // Copy the splash screen if it exists and adjust the runtimevar file
        runtimevarsContent =
            CopySplashScreenOverrideIntoGatewayContainerIfExists(gatewayContent.TenantId, instanceDir,
                runtimevarsContent);

        // Maps a container-side path to file bytes and is filled only by certificate steps whose
        // validation passed. Dictionary.Add throws on a duplicate path, so each certificate step
        // uses its own path.
        Dictionary<string, byte[]> filesToCreate = new Dictionary<string, byte[]>();

        // Write device credentials
        runtimevarsContent = SetDeviceCertificateVariables(gatewayContent, filesToCreate, runtimevarsContent);

        // Write lobby credentials
        runtimevarsContent = SetLobbyCertificateVariables(gatewayContent, filesToCreate, runtimevarsContent);

        // The file is written only after every append, including the certificate variables, and it
        // replaces any earlier envs.txt for this instance.
        await File.WriteAllTextAsync(instanceRuntimevar, runtimevarsContent);

        // SIP certificates are staged only when USE_SIP_TLS is true. It defaults to false.
        bool USE_SIP_TLS = EnvironmentVariable.GetBool("USE_SIP_TLS", false);
        if (USE_SIP_TLS)
            CopySipCertsToContainerSharedDirectoryIfExists(instanceDir);

        // Takes the parent of the shared directory, so "/opt/fc/shared" gives "/opt/fc". The path
        // needs at least one separator; otherwise LastIndexOf returns -1 and Substring throws.
        string fcConfigFolderPath = _gatewaySharedDir.Substring(0,
            _gatewaySharedDir.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal));
        // The mount is added only when the target path exists on this host and holds at least one
        // file. The host side is trusted_root_certs under the parent folder.
        string trustedRootCertsPath =
            Directory.Exists(GatewayLauncherPathHelper.UbiTrustedCertsPath) && Directory.GetFiles(GatewayLauncherPathHelper.UbiTrustedCertsPath).Length>0
                ? Path.Combine(fcConfigFolderPath, _trustedRootCertsFolder) + ":" + GatewayLauncherPathHelper.UbiTrustedCertsPath
                : null;
        if (trustedRootCertsPath != null)
            sharedVolumes.Add(trustedRootCertsPath);

        // Same rule as the trusted roots: the mount is added only when the local cert folder
        // exists and is not empty, and it appears in the container at /tmp/local_cert.
        string localCertFolderPath = Directory.Exists(GatewayLauncherPathHelper.LocalCertsFolderPath) && Directory.GetFiles(GatewayLauncherPathHelper.LocalCertsFolderPath).Length > 0
            ? Path.Combine(fcConfigFolderPath, "certs", "local_cert") + ":/tmp/local_cert"
            : null;
        if (localCertFolderPath != null)
            sharedVolumes.Add(localCertFolderPath);

        // Always mounted. The ":z" option asks the container runtime to relabel the host folder so
        // that SELinux allows it to be shared.
        string certificateRevocationListCheckChache =
            Path.Combine(fcConfigFolderPath, _crlCacheFolder)
            + ":/root/.dotnet/corefx/cryptography:z";
        sharedVolumes.Add(certificateRevocationListCheckChache);

        // The host side is the shared dir plus "<instanceId>_<hostname>". It is mounted at
        // BubbaGatewayMountedDirectory, which the splash screen path also refers to.
        string sharedLogDirectory =
            $"{_gatewaySharedDir}/{instanceId}_{NetworkHelper.GetHostname()}:{GatewayLauncherPathHelper.BubbaGatewayMountedDirectory}";
        sharedVolumes.Add(sharedLogDirectory);

        //Pass in the bubbabroker configuration to the container
        GatewayRunArgs gatewayRunArgs = new GatewayRunArgs()
        {
            InstanceName = instanceId,
            VolumesToMount = sharedVolumes,
            EnvironmentVariableFile = instanceRuntimevar,
            FilesToCreate = filesToCreate,
            Cpus = gatewayCpuCap,
            CpuSet = alloc?.CpuSet ?? ""
        };

        CreateContainerResponse containerResponse = _podmanapiclient.RunGatewayContainer(gatewayRunArgs);

        // Any warning returned from container creation is treated as a failed start and ends the
        // launch with an exception.
        if (containerResponse.Warnings.Any())
        {
            //If bubby broker fails on startup, And has warnings back from the container launch it, throw the exception.
            throw new Exception("Was not able to start the bubbabroker container");
        }

        // Polls every 100 ms, so the default 25 s allows about 250 checks. On timeout the
        // container is killed before the exception is thrown.
        Stopwatch sw = new Stopwatch();
        sw.Restart();
        while (true)
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(_getGatewayTimeoutSeconds))
            {
                await _podmanapiclient.KillContainer(containerResponse.ID);
                throw new Exception("Timed out waiting for file " + Path.Combine(instanceDir, "bubbasip_ready") +
                                    " to be created.");
            }

            if (File.Exists(Path.Combine(instanceDir, "bubbasip_ready")))
            {
                break;
            }

            await Task.Delay(100);
        }

        // Runs only after the ready file appears, so failed or timed-out launches emit no start
        // event.
        EmitContainerStartTelemetry(gatewayContent, started);

        //Return the first port number that will be used
        return portRange.minPort;
    }

    /// <summary>
    /// Writes flag results into the request's own GatewayEnvironmentVariables as "True" or "False",
    /// replacing any entries of the same name sent in the request. CreateRuntimevarsContent calls
    /// this before it walks that dictionary, so the flags are emitted with the request variables.
    /// The third argument is the value Unleash returns when it cannot find the toggle.
    /// </summary>
    private void SetFeatureFlagEnvironmentVariables(CreateGatewayContent gatewayContent)
    {
        var context = new UnleashContext
        {
            Properties = new Dictionary<string, string>
            {
                {"connectTenantId", gatewayContent.TenantId}
            }
        };
        
        // Adds displayName to the tenant property. This context is used only for the dual-screen
        // auto-view toggle.
        var dualScreenContext = new UnleashContext
        {
            Properties = new Dictionary<string, string>
            {
                {"connectTenantId", gatewayContent.TenantId},
                {"displayName", gatewayContent.DisplayName}
            }
        };

        gatewayContent.GatewayEnvironmentVariables["PATCH_TEAMS_MEDIA_CONFIG"] = _unleash.IsEnabled("patch-teams-media-config", context, true).ToString();
        gatewayContent.GatewayEnvironmentVariables["ENABLE_DARK_MODE"] = _unleash.IsEnabled("connect-enable-dark-mode", context, false).ToString();
        gatewayContent.GatewayEnvironmentVariables["GOOGLE_EXTENSION_JOIN"] = _unleash.IsEnabled("google-extension-join", context, true).ToString();
        gatewayContent.GatewayEnvironmentVariables["START_LOBBY_AUTO_ADMIT_EARLY"] = _unleash.IsEnabled("start-lobby-auto-admit-early", context, false).ToString();
        gatewayContent.GatewayEnvironmentVariables["MINIMIZE_PRESENTATION_TEAMS_LIGHT_CLIENT"] = _unleash.IsEnabled("minimize-presentation-teams-light-client", context, false).ToString();
        gatewayContent.GatewayEnvironmentVariables["GOOGLE_DUAL_SCREEN_USE_AUTO_VIEW"] = _unleash.IsEnabled("google-dual-screen-use-auto-view", dualScreenContext, false).ToString();
        gatewayContent.GatewayEnvironmentVariables["USE_ZOOM_SDK"] = _unleash.IsEnabled("use-zoom-sdk", context, true).ToString();
    }

    /// <summary>
    /// Errors are logged and swallowed, so a telemetry failure never fails a launch that already
    /// succeeded. The duration is formatted with the invariant culture, giving "1234.5" rather than
    /// "1234,5".
    /// </summary>
    private void EmitContainerStartTelemetry(CreateGatewayContent gatewayContent, DateTimeOffset started)
    {
        try
        {
            float durationMs = (float)(DateTimeOffset.UtcNow - started).TotalMilliseconds;
            _callTelemetrySink.Emit(new CallTelemetry
            {
                Kind = "event",
                TenantId = gatewayContent.TenantId,
                GatewayCallActivityId = gatewayContent.GatewayCallActivityId,
                Source = "gateway_launcher",
                Timestamp = started,
                Tags = {
                    ["hostname"] = NetworkHelper.GetHostname(),
                    ["server_zone"] = _gatewayServerZone
                },
                Values = {
                    ["container_start.ms"] = new CallTelemetryValue
                    {
                        Value = durationMs.ToString(CultureInfo.InvariantCulture),
                        DataType = "float"
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, "Failed to emit container start telemetry for gateway call activity " + gatewayContent.GatewayCallActivityId + ".");
        }
    }

    /// <summary>
    /// Runs only when DeviceCertificate is set. It decrypts the password and validates the PKCS#12
    /// data through CertificateLoader, then stages the decoded bytes at /tmp/login_cert.pfx and
    /// appends the login variables. If decryption or validation throws, neither the file map nor
    /// the text has changed yet, and the container launches without device login.
    /// </summary>
    private string SetDeviceCertificateVariables(CreateGatewayContent gatewayContent,
        Dictionary<string, byte[]> filesToCreate, string runtimevarsContent)
    {
        if (!string.IsNullOrEmpty(gatewayContent.DeviceCertificate))
        {
            try
            {
                string certPassword = EncryptionHelper.tryDecrypt(gatewayContent.DeviceCertificatePassword);
                CertificateInfo deviceCert = _certificateLoader.LoadAndValidatePkcs12Cert(
                    gatewayContent.DeviceCertificate, certPassword);

                filesToCreate.Add("/tmp/login_cert.pfx", Convert.FromBase64String(gatewayContent.DeviceCertificate));
                // true.ToString() is "True". It parses as a bool, so it is written unquoted as
                // TEAMS_AUTH_LOGIN=True.
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("TEAMS_AUTH_LOGIN", true.ToString());
                // The password goes through the single-quote helper, which has to escape only the
                // single quote character.
                runtimevarsContent += CreateKeyValueStringWithSingleQuotes("PFX_PASSWORD", certPassword);
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("USER_PRINCIPAL_NAME", deviceCert.UserPrincipalName);
                // Left out entirely when no cloud environment was sent.
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("DEVICE_CERTIFICATE_CLOUD_ENVIRONMENT",
                    gatewayContent.DeviceCertificateCloudEnvironment, addIfValueIsEmpty: false);
            }
            catch (Exception e)
            {
               _logger.JalviviaError(e,"Invalid device certificate was provided, will launch container without it. " + e.Message);
               
            }
        }

        return runtimevarsContent;
    }

    /// <summary>
    /// Same flow as the device certificate, with its own container path /tmp/lobby_cert.pfx. Unlike
    /// the device step, it also writes the certificate path, passes the password through
    /// double-quote formatting, and leaves out an empty principal name.
    /// </summary>
    private string SetLobbyCertificateVariables(CreateGatewayContent gatewayContent,
        Dictionary<string, byte[]> filesToCreate, string runtimevarsContent)
    {
        if (!string.IsNullOrEmpty(gatewayContent.LobbyCertificate))
        {
            try
            {
                string certPassword = EncryptionHelper.tryDecrypt(gatewayContent.LobbyCertificatePassword);
                CertificateInfo lobbyCert = _certificateLoader.LoadAndValidatePkcs12Cert(
                    gatewayContent.LobbyCertificate, certPassword);

                filesToCreate.Add("/tmp/lobby_cert.pfx", Convert.FromBase64String(gatewayContent.LobbyCertificate));
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("LOBBY_AUTH_LOGIN", true.ToString());
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("LOBBY_CERTIFICATE_PATH", "/tmp/lobby_cert.pfx");
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("LOBBY_CERTIFICATE_PASSWORD", certPassword);
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("LOBBY_USER_PRINCIPAL_NAME", lobbyCert.UserPrincipalName, addIfValueIsEmpty: false);
                runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("LOBBY_CERTIFICATE_CLOUD_ENVIRONMENT",
                    gatewayContent.LobbyCertificateCloudEnvironment, addIfValueIsEmpty: false);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e,"Invalid lobby certificate was provided, will launch container without it. " + e.Message);
            }
        }

        return runtimevarsContent;
    }

    /// <summary>
    /// Copies cert.pem and key.pem only as a pair, renaming them to sip_cert.pem and
    /// sip_cert_key.pem in the instance's sip_cert folder. dhparam.pem is copied on its own
    /// whenever it exists. Nothing happens when the source folder is missing.
    /// </summary>
    private void CopySipCertsToContainerSharedDirectoryIfExists(string instanceDir)
    {
        string sip_cert_dir = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "certs", "sip_cert");
        string sip_cert_file = Path.Combine(sip_cert_dir, "cert.pem");
        string sip_cert_key_file = Path.Combine(sip_cert_dir, "key.pem");
        string sip_cert_dhparam_file = Path.Combine(sip_cert_dir, "dhparam.pem");
        if (Directory.Exists(sip_cert_dir))
        {
            // CreateDirectory does nothing when the folder already exists, so repeated calls are
            // harmless. Copies overwrite existing files.
            Directory.CreateDirectory(Path.Combine(instanceDir, "sip_cert"));

            bool isSipCertFileAvailable = File.Exists(sip_cert_file);
            bool isSipCertKeyFileAvailable = File.Exists(sip_cert_key_file);
            if (isSipCertFileAvailable && isSipCertKeyFileAvailable)
            {
                File.Copy(sip_cert_file, Path.Combine(instanceDir, "sip_cert", "sip_cert.pem"), true);
                string containerTargetSipKeyPath = Path.Combine(instanceDir, "sip_cert", "sip_cert_key.pem");
                File.Copy(sip_cert_key_file, containerTargetSipKeyPath, true);
                Chmod.Set(_loggerFactory, containerTargetSipKeyPath, "0644"); // OpenSIPS requires the key files to be readable
            }
            else
            {
                _logger.JalviviaWarning(
                    $"Did not find both cert file and key file at {sip_cert_dir}. Cert file exists: {isSipCertFileAvailable}. Key file exists: {isSipCertKeyFileAvailable}");
            }

            bool isSipCertParamFileAvailable = File.Exists(sip_cert_dhparam_file);
            if (isSipCertParamFileAvailable)
            {
                File.Copy(sip_cert_dhparam_file, Path.Combine(instanceDir, "sip_cert", "sip_cert_dhparam.pem"), true);
            }
        }
    }

    /// <summary>
    /// Returns one "KEY=value" line ending in Environment.NewLine. A null or empty value yields
    /// nothing when addIfValueIsEmpty is false, and "KEY=" otherwise. Values that parse as int,
    /// bool or IP address, or that come with forceUnquoted, are written bare, for example
    /// BUBBASIP_PORT=5060. All other values are escaped and double quoted, so a$b"c becomes
    /// KEY="a\$b\"c".
    /// </summary>
    private string CreateKeyValueStringWithDoubleQuotes(string key, string value, bool addIfValueIsEmpty = true, bool forceUnquoted = false)
    {
        if (!addIfValueIsEmpty && String.IsNullOrEmpty(value)) return string.Empty;
        
        //Pass in all these values without surrounding them in quotation marks
        var isInt = int.TryParse(value, out int _);
        var isBool = bool.TryParse(value, out bool _);
        var isIp = IPAddress.TryParse(value, out IPAddress _);

        if (string.IsNullOrEmpty(value) || isInt || isBool || isIp || forceUnquoted)
        {
            return key + "=" + value + Environment.NewLine;
        }

        // Escape the characters that keep their meaning inside double quotes so the value stays literal.
        string escaped = value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("$", "\\$")
            .Replace("`", "\\`");
        return key + "=\"" + escaped + "\"" + Environment.NewLine;
    }

    /// <summary>
    /// Same bare-value rules as the double-quote helper. Other values are single quoted, with each
    /// ' written as '\'', so "it's" becomes KEY='it'\''s'.
    /// </summary>
    private string CreateKeyValueStringWithSingleQuotes(string key, string value, bool addIfValueIsEmpty = true, bool forceUnquoted = false)
    {
        if (!addIfValueIsEmpty && String.IsNullOrEmpty(value)) return string.Empty;
        
        //Pass in all these values without surrounding them in quotation marks
        var isInt = int.TryParse(value, out int _);
        var isBool = bool.TryParse(value, out bool _);
        var isIp = IPAddress.TryParse(value, out IPAddress _);

        if (string.IsNullOrEmpty(value) || isInt || isBool || isIp || forceUnquoted)
        {
            return key + "=" + value + Environment.NewLine;
        }

        // Escape single quotes so the value stays intact, then wrap in single quotes.
        // '\'' closes the quote, emits a literal ', and reopens the quote — POSIX-safe.
        string escaped = value.Replace("'", "'\\''");
        return key + "='" + escaped + "'" + Environment.NewLine;
    }

    /// <summary>
    /// A name has to start with a letter or underscore and continue with letters, digits or
    /// underscores. "MY-VAR" and "1X" are rejected.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex EnvironmentVariableNameRegex();

    /// <summary>
    /// Builds the whole environment text in a fixed order: request variables with the flags merged
    /// in, then call and host data, then tunables from the launcher's environment, NAT, PAC URL and
    /// RabbitMQ, then extra-envs.txt, and finally a blank line. Request variables go through
    /// single-quote formatting; the fixed entries mostly use double quotes.
    /// </summary>
    private string CreateRuntimevarsContent(CreateGatewayContent gatewayContent, string instanceName,
        PortRange portRange)
    {
        SetFeatureFlagEnvironmentVariables(gatewayContent);

        string runtimevarsContent = String.Empty;
        foreach (var keyValue in gatewayContent.GatewayEnvironmentVariables)
        {
            // Entries with invalid names are logged and skipped rather than failing the launch.
            if (!EnvironmentVariableNameRegex().IsMatch(keyValue.Key))
            {
                _logger.JalviviaWarning("Skipping gateway environment variable with invalid name '" + keyValue.Key + "'.");
                continue;
            }

            runtimevarsContent +=
                CreateKeyValueStringWithSingleQuotes(keyValue.Key, keyValue.Value);
        }
        
        // Entries marked forceUnquoted are written raw, with neither quotes nor escaping. The
        // meeting password is the one fixed entry here that uses single-quote formatting.
        runtimevarsContent +=
            //Connect Call Data
            CreateKeyValueStringWithDoubleQuotes("SIPCALLID", gatewayContent.SIPCallId) +
            CreateKeyValueStringWithDoubleQuotes("SIPURI", gatewayContent.ToURI) +
            //Internal container data. Needed for sip and the browser
            CreateKeyValueStringWithDoubleQuotes("CONTACTURI", instanceName + "@localhost") +
            CreateKeyValueStringWithDoubleQuotes("URL", gatewayContent.Url) +
            //Internal Data
            CreateKeyValueStringWithDoubleQuotes("GATEWAYCALLID", gatewayContent.GatewayCallId) +
            CreateKeyValueStringWithDoubleQuotes("CONTAINERID", instanceName) +
            //Connection Data for sip
            CreateKeyValueStringWithDoubleQuotes("BUBBASIP_HOST", _config.BubbaSIPhost) +
            CreateKeyValueStringWithDoubleQuotes("BUBBASIP_PORT", _config.BubbaSIPport) +
            CreateKeyValueStringWithDoubleQuotes("HOSTNAME", NetworkHelper.GetHostname()) +
            //Launch in test mode
            CreateKeyValueStringWithDoubleQuotes("TESTMODE", gatewayContent.TestMode.ToString()) +
            //Meeting Type to use
            CreateKeyValueStringWithDoubleQuotes("MEETINGTYPEIDENTIFIER", gatewayContent.Type) +
            //THE gwcaid that is passed in from device cloud
            CreateKeyValueStringWithDoubleQuotes("GATEWAYCALLACTIVITYID", gatewayContent.GatewayCallActivityId, forceUnquoted:true) +
            //The server zone that this call is being launched in
            CreateKeyValueStringWithDoubleQuotes("SERVER_ZONE", _gatewayServerZone) +
            //The ID of the meeting to join
            CreateKeyValueStringWithDoubleQuotes("MEETINGID", gatewayContent.MeetingId) +
            CreateKeyValueStringWithSingleQuotes("MEETING_PASSWORD", gatewayContent.MeetingPassword) +
            //Whether or not there is a second screen to connect to for the call
            CreateKeyValueStringWithDoubleQuotes("DUAL_SCREEN_ENABLED", gatewayContent.DualScreen.ToString()) +
            // QuickConnect URL for the gateway to use for telemetry
            CreateKeyValueStringWithDoubleQuotes("QUICK_CONNECT_URL", GetQuickConnectRootUrl(), forceUnquoted: true) +
            // TenantID for the connect gateway, only used for confidence monitoring
            CreateKeyValueStringWithDoubleQuotes("TENANT_ID", gatewayContent.TenantId, forceUnquoted: true);

        // An unset CHROME_TIMEZONE still produces a "CHROME_TIMEZONE=" line, because
        // addIfValueIsEmpty defaults to true. PAGE_NAVIGATION_TIMEOUT,
        // SECOND_SCREEN_LOBBY_TIMEOUT_MS, PAGE_WAIT_OPTION and OUTPUT_PLATFORM_LOGS behave the
        // same way.
        string? chromeTimeZone = Environment.GetEnvironmentVariable("CHROME_TIMEZONE");
        runtimevarsContent +=
            //TimeZone that the container should be using. 
            CreateKeyValueStringWithDoubleQuotes("CHROME_TIMEZONE", chromeTimeZone);
        
        // STIG mode is lowercased to "true" or "false". The second-screen name is trimmed and left
        // out when it ends up empty, so whitespace-only names vanish. The Zoom entries use the
        // environment value or the class fallbacks.
        runtimevarsContent +=
            //If STIG mode is enabled
            CreateKeyValueStringWithDoubleQuotes("STIG_MODE_ENABLED", new StigHelper().IsStigModeEnabled().ToString().ToLower()) +
            //The SIP Contact Host for BubbaBroker to use while registering
            CreateKeyValueStringWithDoubleQuotes("SIP_CONTACT_HOST", GatewayHelper.GetSipContactHost(), forceUnquoted: true) +
            //Pay in the minPort and maxPort to define in Bubba
            CreateKeyValueStringWithDoubleQuotes("BGW_PORT_START", portRange.minPort.ToString()) +
            CreateKeyValueStringWithDoubleQuotes("BGW_PORT_END", portRange.maxPort.ToString()) +
            //The display name to use for the container and its clients
            CreateKeyValueStringWithDoubleQuotes("DISPLAY_NAME", gatewayContent.DisplayName.Trim()) +
            //Optional display name for the second screen
            CreateKeyValueStringWithDoubleQuotes( "SECOND_SCREEN_DISPLAY_NAME", gatewayContent.SecondScreenDisplayName?.Trim(), addIfValueIsEmpty: false) +
            //The container host address
            CreateKeyValueStringWithDoubleQuotes("HOST_ADDRESS", NetworkHelper.GetMyIpAddress()) +
            CreateKeyValueStringWithDoubleQuotes("DBUS_SESSION_BUS_ADDRESS", "unix:path=/var/run/dbus/system_bus_socket") +
            // ZOOM SDK OAuth Credentials (env override, else defaults)
            CreateKeyValueStringWithDoubleQuotes("ZOOM_SDK_KEY", GetEnvironmentVariableOrDefault("ZOOM_SDK_KEY",_defaultZoomSdkKey)) +
            CreateKeyValueStringWithDoubleQuotes("ZOOM_SDK_SECRET", GetEnvironmentVariableOrDefault("ZOOM_SDK_SECRET",_defaultZoomSdkSecret)) +
            CreateKeyValueStringWithDoubleQuotes("ZOOM_GOV_SDK_KEY", GetEnvironmentVariableOrDefault("ZOOM_GOV_SDK_KEY",_defaultZoomGovSdkKey)) +
            CreateKeyValueStringWithDoubleQuotes("ZOOM_GOV_SDK_SECRET", GetEnvironmentVariableOrDefault("ZOOM_GOV_SDK_SECRET", _defaultZoomGovSdkSecret));
            
        string? pageNavigationTimeout = Environment.GetEnvironmentVariable("PAGE_NAVIGATION_TIMEOUT");
        runtimevarsContent +=
            //Timeout for what is considered showing a holding screen
            CreateKeyValueStringWithDoubleQuotes("PAGE_NAVIGATION_TIMEOUT", pageNavigationTimeout);
        
        string? secondScreenLobbyTimeoutMs = Environment.GetEnvironmentVariable("SECOND_SCREEN_LOBBY_TIMEOUT_MS");
        runtimevarsContent +=
            // Max time in ms to wait for the second screen to detect the lobby before declaring a failure
            CreateKeyValueStringWithDoubleQuotes("SECOND_SCREEN_LOBBY_TIMEOUT_MS",
                secondScreenLobbyTimeoutMs);
        
        string? pageWaitOption = Environment.GetEnvironmentVariable("PAGE_WAIT_OPTION");
        runtimevarsContent +=
            CreateKeyValueStringWithDoubleQuotes("PAGE_WAIT_OPTION", pageWaitOption);
        
        // Falls back to localhost when the variable is unset or blank. SIP_DOMAIN is appended
        // after the QR and codec entries.
        string? sipDomain = Environment.GetEnvironmentVariable("SIP_DOMAIN");
        if(string.IsNullOrWhiteSpace(sipDomain))
            sipDomain = "localhost";

        // The QR durations and the codec blacklist are appended only when set, unlike the PAGE_*
        // entries, which are always written.
        string? qrDefaultDuration = Environment.GetEnvironmentVariable("CONTROL_PAGE_QR_DEFAULT_DURATION_S");
        if (!string.IsNullOrEmpty(qrDefaultDuration))
            runtimevarsContent += CreateKeyValueStringWithDoubleQuotes(
                "CONTROL_PAGE_QR_DEFAULT_DURATION_S", qrDefaultDuration);

        string? qrPostScanDuration = Environment.GetEnvironmentVariable("CONTROL_PAGE_QR_POST_SCAN_DURATION_S");
        if (!string.IsNullOrEmpty(qrPostScanDuration))
            runtimevarsContent += CreateKeyValueStringWithDoubleQuotes(
                "CONTROL_PAGE_QR_POST_SCAN_DURATION_S", qrPostScanDuration);

        string? qrExtendedDuration = Environment.GetEnvironmentVariable("CONTROL_PAGE_QR_EXTENDED_DURATION_S");
        if (!string.IsNullOrEmpty(qrExtendedDuration))
            runtimevarsContent += CreateKeyValueStringWithDoubleQuotes(
                "CONTROL_PAGE_QR_EXTENDED_DURATION_S", qrExtendedDuration);

        string? audioCodecBlacklist = Environment.GetEnvironmentVariable("AUDIO_CODEC_BLACKLIST");
        if (!string.IsNullOrEmpty(audioCodecBlacklist))
            runtimevarsContent += CreateKeyValueStringWithDoubleQuotes(
                "AUDIO_CODEC_BLACKLIST", audioCodecBlacklist);

        runtimevarsContent +=
            CreateKeyValueStringWithDoubleQuotes("SIP_DOMAIN", sipDomain);

        // HEP tracing IP for bubbasip/OpenSIPS. Passed through from the appliance Container Environment.
        string? opensipsHepIp = Environment.GetEnvironmentVariable("OPENSIPS_HEP_IP");
        // Appended only when set, and written raw through forceUnquoted.
        if (!string.IsNullOrEmpty(opensipsHepIp))
            runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("OPENSIPS_HEP_IP", opensipsHepIp, forceUnquoted: true);

        string? outputPlatformLogs = Environment.GetEnvironmentVariable("OUTPUT_PLATFORM_LOGS");
        runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("OUTPUT_PLATFORM_LOGS", outputPlatformLogs);

        //Get the nat address from the networking interface
        List<NetworkinterfaceConfig> networkinterfaceConfigs = NetworkinterfacesconfigFilehandler.ReadFromDisk();
        
        // Uses the Nat of the first configured interface. An empty list or an empty Nat falls back
        // to this host's IP address.
        string nat = networkinterfaceConfigs.Count > 0 ? networkinterfaceConfigs[0].Nat : string.Empty;
        //If there was no nat address, set it to the default host address
        if (string.IsNullOrEmpty(nat))
        {
            nat = NetworkHelper.GetMyIpAddress();
        }
        
        runtimevarsContent +=
            //This is usually the networkinterface nat or the host itself
            CreateKeyValueStringWithDoubleQuotes("NAT", nat);
            

        // DEBUG=true is added only in debug builds. Otherwise the key is absent rather than false.
        if (Basic.IsInDebug())
        {
            runtimevarsContent +=
                // Enable debug mode for the container
                CreateKeyValueStringWithDoubleQuotes("DEBUG", "true");
        }
        
        runtimevarsContent +=
            // Used to resolve issue with the DNS server on the CentOS8 nodes, the container should not do GST_REGISTRY_UPDATE at startup
            CreateKeyValueStringWithDoubleQuotes("GST_REGISTRY_UPDATE", "no");

        // The PAC URL is written only when the server exists and reports that it is running.
        // Otherwise the literal NULL is written.
        if (_pacFileServer?.IsPacFileLocalServerRunning != null && _pacFileServer.IsPacFileLocalServerRunning)
        {
            //The Host Machine is running the pac file server, pass that in to chrome
            runtimevarsContent +=
                CreateKeyValueStringWithDoubleQuotes("PAC_FILE_URL", _pacFileServer.GetPacUrl());
        }
        else
        {
            runtimevarsContent +=
                CreateKeyValueStringWithDoubleQuotes("PAC_FILE_URL", "NULL");
        }
            
        //Add in rabbitMQ configurations if they exist
        runtimevarsContent = AddRabbitMqCredentialsToRuntimeVars(runtimevarsContent);


        //Add in any additional content
        runtimevarsContent = AddRuntimeVarsFromExtraEnvsFileIfExists(runtimevarsContent);

        // Ends the text with an empty line after the last entry.
        runtimevarsContent += Environment.NewLine;
        return runtimevarsContent;
    }

    /// <summary>
    /// A whitespace-only value counts as unset, so "  " yields defaultValue.
    /// </summary>
    private static string GetEnvironmentVariableOrDefault(string variableName, string defaultValue)
    {
        string? environmentValue = Environment.GetEnvironmentVariable(variableName);
        return !string.IsNullOrWhiteSpace(environmentValue) ? environmentValue : defaultValue;
    }

    /// <summary>
    /// Adds RabbitMQ entries only when credentials come back from the environment. Host and port
    /// are fixed at localhost and 5673, and an empty user, password or vhost is left out.
    /// </summary>
    private string AddRabbitMqCredentialsToRuntimeVars(string runtimevarsContent)
    {
        //Give the container access to the Appliance Rabbitmq
        RabbitMqCredentials? rabbitMqCredentials = RabbitMqCredentialsHelper.GetRabbitMqCredentialsFromEnvironmentVariables()
            ;
        if (rabbitMqCredentials is not null)
        {
            runtimevarsContent +=
                //Run timevars rabbitmq content
                CreateKeyValueStringWithDoubleQuotes("RABBITMQ_HOSTS", "localhost", addIfValueIsEmpty:false) +
                CreateKeyValueStringWithDoubleQuotes("RABBITMQ_PORT", "5673", addIfValueIsEmpty:false) +
                CreateKeyValueStringWithDoubleQuotes("RABBITMQ_USER", rabbitMqCredentials.RabbitMqUser, addIfValueIsEmpty:false) +
                CreateKeyValueStringWithDoubleQuotes("RABBITMQ_PASSWORD", rabbitMqCredentials.RabbitMqPassword, addIfValueIsEmpty:false) +
                CreateKeyValueStringWithDoubleQuotes("RABBITMQ_VHOST", rabbitMqCredentials.RabbitMqVhost, addIfValueIsEmpty: false);
        }

        return runtimevarsContent;
    }

    /// <summary>
    /// Trims the value and strips trailing slashes, so " host/path// " becomes "host/path". It
    /// returns null when unset, which produces a bare "QUICK_CONNECT_URL=" line.
    /// </summary>
    private string? GetQuickConnectRootUrl()
    {
        try
        {
            string? envUrl = Environment.GetEnvironmentVariable("QUICK_CONNECT_URL");
            if (!string.IsNullOrWhiteSpace(envUrl))
            {
                return envUrl.Trim().TrimEnd('/');
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning(e,
                "Failed with '" + e.Message +
                "' when trying to get the ConnectWebSites root URL.");
        }

        return null;
    }

    /// <summary>
    /// Environment variables defined in the extra-envs.txt file of the appliance are added
    /// to the env file of the bubbabroker container (containerDir/envs.txt), if the file exists.
    /// </summary>
    private string AddRuntimeVarsFromExtraEnvsFileIfExists(string runtimeVarsContent)
    {
        // Pairs are parsed on '=' and appended after every other entry using double-quote
        // formatting. A missing or empty file adds nothing.
        var fileLocation = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "extra-envs.txt");
        if (File.Exists(fileLocation))
        {
            string extraEnvsFileContent = File.ReadAllText(fileLocation);
            if (!string.IsNullOrEmpty(extraEnvsFileContent))
            {
                List<KeyValuePair<string, string>> extraEnvsFileKeyValuePairs =
                    KeyValuePairHelper.LoadKeyvaluedata_fromText(extraEnvsFileContent, "extra-envs.txt", '=');

                foreach (KeyValuePair<string, string> keyValuePair in extraEnvsFileKeyValuePairs)
                {
                    runtimeVarsContent +=
                        CreateKeyValueStringWithDoubleQuotes(keyValuePair.Key, keyValuePair.Value);
                }
            }
        }

        return runtimeVarsContent;
    }

    /// <summary>
    /// Builds "&lt;containerid&gt;_&lt;hostname&gt;" under InitialContainerLogPath, matching the
    /// naming of the shared log mount.
    /// </summary>
    private string GetInstanceDir(string containerid)
    {
        return Path.Combine(GatewayLauncherPathHelper.InitialContainerLogPath, containerid + "_" + NetworkHelper.GetHostname());
    }

    /// <summary>
    /// Tries the tenant's own image, then the theme cache, then the default image. It copies the
    /// first one found into instanceDir, overwriting any existing copy, and stops there. When none
    /// is found, the text comes back unchanged.
    /// </summary>
    private string CopySplashScreenOverrideIntoGatewayContainerIfExists(string tenantId, string instanceDir,
        string runtimevarsContent)
    {
        List<string?> splashScreenCandidates = new()
        {
            GetSplashScreenPathForTenant(tenantId),   // per-tenant branded override
            GetCachedSplashScreenPathForTenant(tenantId), // theme-derived
            GetDefaultSplashScreenOverrideImage()         // generic default
        };

        foreach (var candidate in splashScreenCandidates)
        {
            if (string.IsNullOrEmpty(candidate))
                continue;

            _logger.JalviviaDebug($"Using splash screen override {candidate}");
            string filename = Path.GetFileName(candidate);
            File.Copy(candidate, instanceDir + "/" + filename, true);
            // For example, "tenant42.png" becomes "/<BubbaGatewayMountedDirectory>/tenant42.png".
            // This is a path as seen from inside the container, not a host path.
            runtimevarsContent += CreateKeyValueStringWithDoubleQuotes("SKY_MS_HOLDING_SCREEN_PATH", "/" + GatewayLauncherPathHelper.BubbaGatewayMountedDirectory + "/" + filename);
            break;
        }

        return runtimevarsContent;
    }


    /// <summary>
    /// Returns an empty list when the folder is missing or listing it throws. The error is logged
    /// with the folder path attached.
    /// </summary>
    private List<string> GetAllSplashScreenPaths()
    {
        _logger.JalviviaDebug($"Looking for splash screens in: {GatewayLauncherPathHelper.SplashScreenFolderPath}");

        List<string> splashScreenPaths = new List<string>();
        try
        {
            if (Directory.Exists(GatewayLauncherPathHelper.SplashScreenFolderPath))
            {
                splashScreenPaths = Directory.GetFiles(GatewayLauncherPathHelper.SplashScreenFolderPath).ToList();
                _logger.JalviviaDebug($"Found {splashScreenPaths.Count} splash screen(s)");
            }
        }
        catch (Exception ex)
        {
            ex.AddData_withUniqueKey("Splash screens directory", GatewayLauncherPathHelper.SplashScreenFolderPath);
            _logger.JalviviaError(ex, $"An error occured while looking for splash screen images.");
        }

        return splashScreenPaths;
    }

    /// <summary>
    /// Prefix match on the file name, so tenant "t1" also matches "t10.png". The first match in
    /// GetFiles order wins.
    /// </summary>
    private string? GetSplashScreenPathForTenant(string tenantId)
    {
        if (string.IsNullOrEmpty(tenantId))
            return null;

        return _splashScreensPaths.FirstOrDefault(splashScreenPath =>
            Path.GetFileName(splashScreenPath).StartsWith(tenantId));
    }

    /// <summary>
    /// Looks up the on-disk splash screen cache for the tenant.
    ///
    /// Returns the cached file path only when the toggle is enabled and the file exists.
    /// Cache-miss / toggle-off both yield null so the caller falls through to the bundled
    /// default.
    /// </summary>
    private string? GetCachedSplashScreenPathForTenant(string tenantId)
    {
        if (string.IsNullOrEmpty(tenantId) || !_loadSplashScreenFromTheme)
            return null;

        // Exceptions from the cache lookup are logged and treated as a cache miss.
        try
        {
            string filename = _splashScreenDiskCache.GetFilename(tenantId);
            if (File.Exists(filename))
                return filename;
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(
                $"Failed to check cached splash screen for tenant {tenantId}. {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Picks the first listed file whose name starts with "default".
    /// </summary>
    private string? GetDefaultSplashScreenOverrideImage()
    {
        return _splashScreensPaths.FirstOrDefault(splashScreenPath =>
            Path.GetFileName(splashScreenPath).StartsWith("default"));
    }

    /// <summary>
    /// Stops the PAC server if the constructor started one. Nothing else is released.
    /// </summary>
    public void Dispose()
    {
        _pacFileServer?.Stop();
    }
    /// <summary>
    /// Converts a Teams/Connect SIP URI into a safe container instance identifier.
    /// </summary>
    /// <param name="toUri">Original SIP/JBI URI (e.g. "5005551212@domain.com")</param>
    /// <param name="gatewaycallActivityId">A specific gateway call activity identifier to use, or NULL if one should be assumed.</param>
    /// <param name="dualScreen">If this is a dual screen call, then additional data will be applied to the name.</param>
    /// <returns>
    /// Docker-safe container identifier, e.g.:
    /// "5005551212_{activityId}"   -> normal meetings
    /// "jbi_{activityId}"          -> JBI meetings
    /// </returns>
    public string CreateInstanceIdForMediaContainer(string toUri, string? gatewaycallActivityId, bool dualScreen)
    {
         // Take everything before the @ (user part)
         string user = toUri?.Split('@')[0] ?? "unknown";

         // For example, toUri "+1 (555)@x" with activity "abc" gives "_1__555__abc", "jbi.9.77@x"
         // gives "jbi_abc", and dual screen adds "_dual". A null toUri becomes "unknown". A null
         // activity id draws a fresh GUID, so repeated calls then give different ids.
         string safe;

         // Special handling for JBI URIs, e.g. jbi.<number>.<meeting id>.<domain>
         if (user.StartsWith("jbi.", StringComparison.OrdinalIgnoreCase))
         {
             // Collapse into stable, readable container identifier
             safe = "jbi";
         }
         else
         {
             // Non-JBI URIs:
             // Replace any character not allowed in Docker/file-safe identifiers with "_"
             safe = SafeUserPartRegex().Replace(user, "_");

             // Only the non-JBI user part is cut to 50 characters. The activity id and the "_dual"
             // suffix are never shortened.
             const int max = 50;
             if (safe.Length > max)
             {
                 // Trim overly long identifiers (keeps Docker naming sane)
                 safe = safe[..max];
             }
         }

         // Activity id is something that the device cloud passes into the gateway to be able to identify the current meeting
         string gatewayCallActivityId = gatewaycallActivityId ?? Guid.NewGuid().ToString();

         // Build final container instance id:
         // <safe-user-or-jbi>_<gatewayId>[_dual]
         string instanceId = safe + "_" + gatewayCallActivityId + (dualScreen ? "_dual" : "");

         return instanceId;
     }
    
    /// <summary>
    /// Allows letters, digits, underscore, dot and hyphen. Every other character is replaced one
    /// for one with "_".
    /// </summary>
    [GeneratedRegex("[^a-zA-Z0-9_.-]")]
    private static partial Regex SafeUserPartRegex();
}
