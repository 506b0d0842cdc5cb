using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

using System.IO;

public class KeycloakConf : IConfigurationManager
{
    public static string ConfigFilename_withoutPath = "keycloak.conf";
    private readonly ILogger<KeycloakConf> _logger;
    private readonly IStigHelper _stigHelper;
    public ConfigReader ConfigReader { get; }

    private string _configFolder;

    /// <summary>
    /// defConfFilePath is built from this value, so setting it redirects Create and IsChanged. The
    /// folder-existence check in IsChanged reads the same backing field.
    /// </summary>
    public string ConfigFolder
    {
        get { return _configFolder; }
        set
        {
            _configFolder = value;
        }
    }

    /// <summary>
    /// Returns the template's commented vendor line exactly as it appears in defaultConfig.
    /// </summary>
    public static string DefDbVendor
    {
        get { return "#db=postgres"; }
    }

    private string defConfFilePath
    {
        get
        {
            return Path.Combine(ConfigFolder, ConfigFilename_withoutPath);
        }
    }

    /// <summary>
    /// Reads the static setting, which stays empty until GetConfig has run at least once in the
    /// process.
    /// </summary>
    public static string SynergyDbUsername
    {
        get => KeycloakConfSynergySettings.synergyDbUsernameSetting;
    }

    public static string SynergyDbUrlHost
    {
        get => KeycloakConfSynergySettings.synergyDbUrlHost;
    }

    /// <summary>
    /// Resolved once per process by the first constructor that finds it blank; later instances
    /// reuse it.
    /// </summary>
    private static string ipAddress = string.Empty;
    private static string externalUrl = string.Empty;


    private readonly string TmpFullPathFilename;
    /// <summary>
    /// Captured when the instance is created, so a bootstrap change after that point is not seen by
    /// this instance.
    /// </summary>
    BootstrapPersistentData? bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
    #region config
    /// <summary>
    /// replaceParameters matches exact commented lines in this text. Editing any of those lines
    /// makes its Replace find nothing, and the line then stays commented in the output without any
    /// error.
    /// </summary>
    private string defaultConfig = @"##written by DonMordgud
# Basic settings for running in production. Change accordingly before deploying the server.

# Database

# The database vendor.
#db=postgres

# The username of the database user.
#db-username=keycloak

# The password of the database user.
#db-password=

#db-schema=keycloak

#Sets the hostname of the default JDBC URL of the chosen vendor.
#db-url-host=


# The full database JDBC URL. If not provided, a default URL is set based on the selected database vendor.
#db-url=jdbc:postgresql://localhost/keycloak

# Observability

# If the server should expose metrics and healthcheck endpoints.
#metrics-enabled=true

# HTTP
#http-enabled=false
#http-host=0.0.0.0
#http-port=8080
#https-client-auth=none
#http-relative-path
# The file path to a server certificate or certificate chain in PEM format.
#https-certificate-file=${kc.home.dir}conf/server.crt.pem

# The file path to a private key in PEM format.
#https-certificate-key-file=${kc.home.dir}conf/server.key.pem

# The proxy address forwarding mode if the server is behind a reverse proxy.
#proxy=none

# Do not attach route to cookies and rely on the session affinity capabilities from reverse proxy
#spi-sticky-session-encoder-infinispan-should-attach-route=false

# Hostname for the Keycloak server.
#hostname=myhostname
#hostname-backchannel-dynamic=false
#hostname-path=keycloak
";
    #endregion

    /// <summary>
    /// On the first construction, the constructor throws if no local IP can be resolved.
    /// </summary>
    public KeycloakConf(ILogger<KeycloakConf> logger, DorviLiaOsTypes currentos)
        : base("KeycloakConf", currentos, ConfigchangeConsequenceEnum.RestartTheServiceAndDonmordgud)
    {
        _logger = logger;
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            getlocalApplianceIP();
        }

        // The default folder is fixed here; ConfigFolder can override it later.
        _configFolder = Path.Combine("/", "var", "db", "apps", "keycloak", "conf");
        TmpFullPathFilename = Path.Combine(FilepathsHelper.Get_tmpfolder_BASE(), ConfigFilename_withoutPath);
        _stigHelper = new StigHelper();
    }

    private static void setExternalurl(ChangedConfigurationSet configurationSet)
    {
        // Runs on every GetConfig. A null or empty external address resets externalUrl to "", so
        // getFqdnOrIP falls back to the local IP.
        var nextIpAddress = configurationSet.GetSingleConfiguration<string>(ConfigIds.Network_External_Ip_Address);
        if (!string.IsNullOrEmpty(nextIpAddress))
        {
            externalUrl = nextIpAddress;
        }
        else
        {
            externalUrl = "";
        }
    }

    public override bool Create(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        // The result of the write decides which message is logged, and it is returned unchanged.
        var success = SharedFileGenerator.WriteTextFileIfChanged(defConfFilePath, TmpFullPathFilename, [GetConfig(currentDeployedConfigInDatabase)], _logger, false);
        if (success)
        {
            _logger.JalviviaInformation("New Keycloak Config file written");
            return success;
        }

        _logger.JalviviaInformation("Keycloak Config file unchanged");
        return success;
    }

    public override string GetConfig(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        getConnectionInfoFromBootstrap();
        setExternalurl(currentDeployedConfigInDatabase);
        return replaceParameters("");
    }

    public override bool IsChanged(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        // Returns false when the conf folder is missing, without rendering anything.
        if (!Directory.Exists(_configFolder))
        {
            return false;
        }

        bool returnvalue = SharedFileGenerator.IsFileChanged(defConfFilePath, TmpFullPathFilename, [GetConfig(currentDeployedConfigInDatabase)], _logger, true);
        _logger.JalviviaDebug($"Keycloak config {defConfFilePath} IsChanged: {returnvalue}");
        return returnvalue;
    }

    private void getlocalApplianceIP()
    {
        var ip = NetworkHelper.GetMyIpAddress();
        if (string.IsNullOrWhiteSpace(ip))
        {
            throw new Exception("Invalid ip address " + ip);
        }

        ipAddress = ip;
    }

    private void getConnectionInfoFromBootstrap()
    {
        // Each value is stored as a complete "key=value" line, ready to be substituted into the
        // template.
        KeycloakConfSynergySettings.synergyDbPassword = "db-password="+bootstrap.DatabaseKeycloak.DatabasePasswordDecrypted;
        KeycloakConfSynergySettings.synergyDbUsernameSetting = "db-username="+bootstrap.DatabaseKeycloak.DatabaseUsername;
        KeycloakConfSynergySettings.synergyDbUrlHost = "db-url-host="+bootstrap.DatabaseHostname;
        KeycloakConfSynergySettings.synergyDbUrlDatabase = "db-url-database="+bootstrap.DatabaseKeycloak.DatabaseName;
        KeycloakConfSynergySettings.synergyDbUrlPort = $"db-url-port={bootstrap.DatabasePort}";
        // db-url-properties is only assigned when a client certificate path exists. Otherwise the
        // static keeps its previous value, which is "" before any assignment.
        if (!string.IsNullOrEmpty(bootstrap.DatabaseKeycloak.DatabaseClientCertificatePath))
        {
            string sslmode = "require";
            string sslrootcert = "";
            // In STIG mode the SSL mode becomes verify-full and a root certificate parameter is
            // appended; otherwise the mode is require with no root certificate.
            if (_stigHelper.IsStigModeEnabled())
            {
                sslmode = "verify-full";
                sslrootcert = "&sslrootcert=/usr/local/etc/dorvilia/certs/postgres_cert/rootcert.pem";
            }
            KeycloakConfSynergySettings.synergyDbUrlProperties = "db-url-properties=?sslmode="+sslmode+"&sslcert=/usr/local/etc/dorvilia/certs/postgres_cert/kcclientcert.pem&sslkey=/var/db/apps/keycloak/conf/kcclientcert-key.pk8"+sslrootcert;
        }
    }

    /// <summary>
    /// An empty argument selects the default template, which is how GetConfig calls this method.
    /// Each Replace turns one exact commented template line into an active setting. For example,
    /// "#http-port=8080" becomes "http-port=5080".
    /// </summary>
    public string replaceParameters(string _config = "")
    {
        if (string.IsNullOrEmpty(_config))
        {
            _config = defaultConfig;
        }

        if (!string.IsNullOrEmpty(_config))
        {
            _logger.JalviviaDebug("Keycloak. Synergyhostname/Networkadress: " + getFqdnOrIP());
            // The hostname line passes getFqdnOrIP() through KeycloakServerAddressGenerator, so it
            // follows externalUrl when that is set and the local IP otherwise.
            _config = _config
                                .Replace("#http-enabled=false", "http-enabled=true")
                                .Replace("#http-host=0.0.0.0", "http-host=127.0.0.1")
                                .Replace("#http-port=8080", "http-port=5080")               // port that dorvilia proxies /keycloak to when connecting
                                .Replace("#http-relative-path", "http-relative-path=/keycloak")
                                .Replace("#proxy=none", "proxy-headers=xforwarded")
                                .Replace("#hostname=myhostname", "hostname=" + KeycloakServerAddressGenerator.GetKeycloakServerAddress(getFqdnOrIP()))
                                .Replace("#hostname-backchannel-dynamic=false", "hostname-backchannel-dynamic=true")
                                .Replace("#https-client-auth=none", "https-client-auth=none");

            // "#db-url-host=" expands into four lines joined by Environment.NewLine: host,
            // database, port and properties. When the properties are empty, this leaves a trailing
            // blank line.
            _config = _config
                    .Replace("#db=postgres", "db=postgres")
                    .Replace("#db-password=", $"{KeycloakConfSynergySettings.synergyDbPassword}")
                    .Replace("#db-username=keycloak", KeycloakConfSynergySettings.synergyDbUsernameSetting)
                    .Replace("#db-url-host=", $"{KeycloakConfSynergySettings.synergyDbUrlHost}{Environment.NewLine}{KeycloakConfSynergySettings.synergyDbUrlDatabase}{Environment.NewLine}{KeycloakConfSynergySettings.synergyDbUrlPort}{Environment.NewLine}{KeycloakConfSynergySettings.synergyDbUrlProperties}");
        }

        return _config;
    }


    /// <summary>
    /// Returns true only when the configuration set lists GENERAL as changed and carries a
    /// non-empty external address that differs from the cached one. As a side effect it stores the
    /// new address in the static externalUrl.
    /// </summary>
    public bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
    {
        if (configurationSet != null)
        {
            if (configurationSet.ChangedApplications.Contains(ApplicationTypes.GENERAL))
            {
                var nextIpAddress = configurationSet.GetSingleConfiguration<string>(ConfigIds.Network_External_Ip_Address);
                if (!string.IsNullOrEmpty(nextIpAddress) && nextIpAddress != externalUrl)
                {
                    externalUrl = nextIpAddress;
                    return true;
                }
            }
        }

        return false;
    }

    private string getFqdnOrIP()
    {
        if (!string.IsNullOrWhiteSpace(externalUrl))
        {
            return externalUrl;
        }

        if (!string.IsNullOrWhiteSpace(ipAddress))
        {
            return ipAddress;
        }

        _logger.JalviviaError("KC Unable to get ip adress or external url.");
        return "127.0.0.1";
    }
}

/// <summary>
/// Static holders shared by all KeycloakConf instances. The mutable fields are overwritten on each
/// GetConfig call, so the most recent bootstrap read wins. The consts match text that
/// replaceParameters writes as literals, and replaceParameters does not read them.
/// </summary>
internal static class KeycloakConfSynergySettings
{
    // Configure http and headers to internals in keycloak
    internal const string synergyHttpEnabled = "http-enabled=true";
    internal const string synergyHttpHost = "http-host=127.0.0.1";
    internal const string synergyHttpPort = "http-port=5080";
    internal const string belnoRixxy = "proxy-headers=xforwarded";
    internal const string synergyHttpsClient = "https-client-auth=none";

    internal const string synergyHostnameBackchannelDynamic = "hostname-backchannel-dynamic=true";
    internal const string synergyHttpRelativePath = "http-relative-path=/keycloak";
    internal const string synergyDbVendor = "db=postgres";
    internal static string synergyDbPassword = "";
    internal static string synergyDbUsernameSetting = "";
    internal static string synergyDbUrlHost = "";
    internal static string synergyDbUrlDatabase = "";
    internal static string synergyDbUrlPort = "";
    internal static string synergyDbUrlProperties = "";
}
