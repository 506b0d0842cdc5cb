/*
 * Generates Grafana's configuration for the appliance: the main ini file from a template, a
 * Postgres datasource provisioning file and a dashboard provider file. Database connection details
 * come from the decrypted system bootstrap, unless an override file names another main database.
 * Keycloak settings are read from the stored configuration (setting 160) and substituted into the
 * ini template together with the server address and session key. IsChanged also writes both
 * provisioning files as a side effect. Two maintenance methods remove stale rows directly from
 * Grafana's local SQLite database.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;
using DorviLia.Appliance.Core.Library.GrafanaLogic;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

public class GrafanaConf : IConfigurationManager
{
    /// <summary>
    /// Marker file; when present, its first non-blank line replaces the main database used for the
    /// Grafana datasource.
    /// </summary>
    private const string ApplianceOverrideGrafanaMainDatabase = @"/override_grafana_maindb";
    public const string ContainerGrafanaConfFilePath = "/etc/grafana/grafana.ini";
    private static string _grafanaRootPath = Path.Combine("/", "var", "lib", "grafana");
    /// <summary>
    /// Grafana's own SQLite store, edited directly by ResetDatasourceInSqliteDb and
    /// DeleteOldMeetingReports.
    /// </summary>
    private static string _grafanaSqliteFile = Path.Combine(_grafanaRootPath, "grafana.db");
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<GrafanaConf> _logger;

    public BootstrapPersistentData GetBoostrapConfig()
    {
        // Without the override file, the system bootstrap is returned unchanged.
        if (File.Exists(ApplianceOverrideGrafanaMainDatabase))
        {
            foreach (string line in File.ReadAllLines(ApplianceOverrideGrafanaMainDatabase))
            {
                // Blank or whitespace-only lines are skipped, but the untrimmed line is what gets
                // passed on.
                if (string.IsNullOrWhiteSpace(line.Trim())) continue;
                return new BootstrapPersistentData(StaticConfigurations.GetDecryptedSystemBootstrap, line);
            }

            // Reached only when the override file exists but holds no non-blank line, so an empty
            // marker file stops every caller of this method.
            throw new Exception($@"Unsupported feature: Found file: {ApplianceOverrideGrafanaMainDatabase}, but missing database name inside the file - cant override grafana datasource." );
        }
        
        return StaticConfigurations.GetDecryptedSystemBootstrap;
    }
    
    public const string IPAddressReplaceToken = "%OWN_IP%";
    private const string SecretKeyReplaceToken = "%SECRET_KEY%";
    // actually replaces client secret and realm
    private const string GrafanaKeycloakClientSecret = "%CLIENT_SECRET%";
    // actually replaces client secret and realm
    private const string GrafanaKeycloakRealm = "%KEYCLOAK_REALM%";
    private const string SecretKey =
        "<GRAFANA_SECRET_KEY>"; //Used to encrypt session cookies

    public GrafanaConf(ILoggerFactory loggerFactory,
        DorviLiaOsTypes currentos = DorviLiaOsTypes.Linux) : base("GrafanaConf", currentos,
        ConfigchangeConsequenceEnum.RestartTheService)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<GrafanaConf>();
    }

    public override bool Create(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        // The rendered ini is passed as a single list entry, and "/tmp/grafana.ini" is given as
        // the second path; the result reports whether the container file was written.
        return SharedFileGenerator.WriteTextFileIfChanged(ContainerGrafanaConfFilePath, "/tmp/grafana.ini",
            new List<string>
            {
                GetConfig(currentDeployedConfigInDatabase)
            }, _logger);
    }

    public bool ValidateAndPushDatasource()
    {
        /*
        * disable - No SSL
        * require - Always SSL (skip verification)
        * verify-ca - Always SSL (verify that the certificate presented by the server was signed by a trusted CA)
        * verify-full - Always SSL (verify that the certification presented by the server was signed by a trusted CA and the server host name matches the one in the certificate)
        */
        string SSLMODE = StaticConfigurations.GetDecryptedSystemBootstrap.DatabaseTLS ? "require" : "disable";
        var etcdir = Path.Combine("/", "etc");
        DorviLia.Appliance.Core.Library.Database.Bootstrap.BootstrapPersistentData dbconfig = GetBoostrapConfig();
        List<string> configlist = new List<string>
        {
            "##written by Jane Example",
            "apiVersion: 1",
            " ",
            "datasources:",
            "- name: \"1_main\"",
            "  uid: \"qoQNtP4nz\"",
            "  type: \"postgres\"",
            "  access: proxy",
            $"  url: \"{NetworkHelper.WrapIPv6Address(dbconfig.DatabaseHostname)}:{dbconfig.DatabasePort}\"",
            $"  user: \"{dbconfig.DatabaseMain.DatabaseUsername}\"",
            "  basicAuth: false",
            "  isDefault: true",
            "  jsonData:",
            $"    database: \"{dbconfig.DatabaseMain.DatabaseName}\"",
            $"    postgresVersion: 1600",
            $"    sslmode: \"{SSLMODE}\"",
            
        };
        // Only the certificate file's existence is checked; the key path is added alongside it
        // without its own check.
        if (File.Exists("/usr/local/etc/dorvilia/certs/postgres_cert/grafanaclientcert.pem"))
        {
            configlist.Add("    sslCertFile: \"/usr/local/etc/dorvilia/certs/postgres_cert/grafanaclientcert.pem\"");
            configlist.Add("    sslKeyFile: \"/usr/local/etc/dorvilia/certs/postgres_cert/grafanaclientcert-key.pem\"");
        }
        configlist.AddRange(new List<string>
        {
            $"    timescaledb: false",
            "  secureJsonData:",
            $"    password: \"{dbconfig.DatabaseMain.DatabasePasswordDecrypted}\"",
            "  version: 1",
            "  editable: false"
        });
        // Writes the YAML only when its text differs from the file on disk and returns true in
        // that case; a write failure is rethrown by SkyFileLib.
        return SkyFileLib.AddOrUpdateFile(Path.Combine(etcdir, "grafana", "provisioning", "datasources", "dorvilia_datasources.yml"), configlist, _logger);
    }

    private void GenerateYMLProv(List<string> configlist, string name, string foldername, string subpath, string rootPath = "/usr/local/share/SkyModulesTemplates/Grafana/")
    {
        // Path.Combine joins with a separator, e.g. "/etc/grafana/provisioning/dashboards" plus
        // "dashboard-general" gives "/etc/grafana/provisioning/dashboards/dashboard-general"; an
        // absolute subpath would replace the root entirely.
        var dashboardPath = Path.Combine(rootPath, subpath) ?? "";
        configlist.Add($"- name: '{name}'");
        configlist.Add($"  orgId: 1");
        configlist.Add($"  folder: '{foldername}'");
        // The provider name also serves as the folder uid, so each name must be unique across
        // providers.
        configlist.Add($"  folderUid: '{name}'");
        configlist.Add($"  type: file");
        configlist.Add($"  disableDeletion: false");
        configlist.Add($"  updateIntervalSeconds: 120");
        configlist.Add($"  editable: false");
        configlist.Add($"  allowUiUpdates: false");
        configlist.Add($"  options:");
        // Note: This is on purpose separated into a variable to handle the optional subpath '/' chars in the middle and then to be added with / between root and sub
        configlist.Add($"    path: {dashboardPath}");
    }
    public bool ValidateAndPushDashboardProvisioningFile()
    {
        var etcdir = Path.Combine("/", "etc");
        var configurationFile = Path.Combine(etcdir, "grafana", "provisioning", "dashboards", "synergyanalyzedashboards.yml");
        var defaultrootPath = Path.Combine(etcdir, "grafana", "provisioning", "dashboards");
        List<string> configlist = new List<string>
        {
            "##written by Jane Example",
            "apiVersion: 1",
            " ",
            "providers:"
        };
        // Every provider here passes the provisioning directory itself as root, so the default
        // template root parameter is not used.
        GenerateYMLProv(configlist, "synergygeneral", "Synergy General", "dashboard-general", defaultrootPath);
        GenerateYMLProv(configlist, "meetingreports", "Synergy Meeting Reports", "dashboard-meeting-reports-new", defaultrootPath);
        GenerateYMLProv(configlist, "operations", "Synergy Operations", "dashboard-operations", defaultrootPath);

        // Returns true only when the provider file was created or rewritten.
        return SkyFileLib.AddOrUpdateFile(configurationFile, configlist, _logger);
    }

    private (bool KeycloakOn, string AnalyzeClientSecret, string Realm) GetGrafanaKeycloakClientSecret()
    {

        var clientSecret = string.Empty;
        var realm = string.Empty;
        var keycloakOn = false;
        
        // Reads settings from the same database that GetBoostrapConfig selects, so the override
        // file also changes where the Keycloak setting is looked up.
        var configReader = new ConfigReader(GetBoostrapConfig(),  _loggerFactory.CreateLogger<ConfigReader>());
        var authMethodSetting = configReader.GetConfigDirect().ConfigurationSettings
            .FirstOrDefault(c => c.ConfigId == 160);
        
        // If the setting is missing or empty, Keycloak stays off and the secret and realm are
        // returned as empty strings.
        if (authMethodSetting != null && !string.IsNullOrEmpty(authMethodSetting.Value))
        {
            // The stored value is JSON whose secret fields are encrypted; Decrypt must run before
            // the secret is read.
            var authTypeInformation = JsonConvert.DeserializeObject<AuthTypeInformation>(authMethodSetting.Value);
            authTypeInformation!.Decrypt();
            clientSecret = authTypeInformation.AnalyzeClientSecret;
            realm = authTypeInformation.Realm;
            keycloakOn = authTypeInformation.KeycloakOn;
        }
        return (keycloakOn, clientSecret, realm);
    }
    
    public override string GetConfig(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        var (keycloakOn, clientSecret, realm) = GetGrafanaKeycloakClientSecret();
        
        var serverconfigID = ConfigIds.Network_External_Ip_Address;
        // An empty external address falls back to this host's own IP in fqdnOrIP.
        var serverip = currentDeployedConfigInDatabase.GetSingleConfiguration<string>(serverconfigID);
        // The template is chosen by the Keycloak flag, then each placeholder is replaced; when
        // Keycloak is off, the secret and realm placeholders become empty strings.
        return (GrafanaV9.GetConfig(keycloakOn))
            .Replace(IPAddressReplaceToken, NetworkHelper.WrapIPv6Address(fqdnOrIP(serverip)))
            .Replace(SecretKeyReplaceToken, SecretKey)
            .Replace(GrafanaKeycloakClientSecret, clientSecret)
            .Replace(GrafanaKeycloakRealm, realm);
    }
    /// <summary>
    /// Order of preference: the configured address, then NetworkHelper.GetMyIpAddress, otherwise an
    /// empty string, which leaves the server address blank in the ini.
    /// </summary>
    private string fqdnOrIP(string netWorkAdress)
    {
        if (!string.IsNullOrEmpty(netWorkAdress))
            return netWorkAdress;

        string ip = NetworkHelper.GetMyIpAddress();
        if (!string.IsNullOrEmpty(ip))
            return ip;

        return string.Empty;
    }

    public override bool IsChanged(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        // Compared against a different path from the one Create writes; the final true argument is
        // passed through to SharedFileGenerator.
        bool configuration1 = SharedFileGenerator.IsFileChanged("/usr/local/etc/grafana.conf",
            "/tmp/grafana.conf",
            new List<string>
            {
                GetConfig(currentDeployedConfigInDatabase)
            }, _logger, true);
        // Both provisioning calls run unconditionally before the OR, so each file is rewritten
        // whenever it differs, even if the ini check already reported a change.
        bool configuration2 = ValidateAndPushDatasource();
        bool configuration3 = ValidateAndPushDashboardProvisioningFile();

        // A change in any one of the three files makes the caller treat the configuration as
        // changed.
        return configuration1 || configuration2 || configuration3;
    }

    public void ResetDatasourceInSqliteDb()
    {
        try
        {
            // Without the SQLite file there is nothing to reset, so the method returns quietly.
            if (!File.Exists(_grafanaSqliteFile))
            {
                return;
            }
            _logger.JalviviaInformation("Reset grafana datasource");
            // Removes the datasource row named "1_main", the same name used in the provisioning
            // file, so Grafana can recreate it from provisioning.
            var query = "DELETE FROM data_source where name = '1_main';";
            RunSQLite3Query.RunFactory(_loggerFactory.CreateLogger<RunSQLite3Query>(), DorviLiaOsTypes.Linux, _grafanaSqliteFile, query);
        }
        catch (Exception e)
        {
            // Failures are only logged, so a caller never sees an exception from this reset.
            _logger.JalviviaError(e, "An error occured while trying reset grafana datasource");
        }
    }
    
    public void DeleteOldMeetingReports()
    {
        try
        {
            if (!File.Exists(_grafanaSqliteFile))
            {
                return;
            }
            _logger.JalviviaInformation("Deleting old meeting reports");
            // Targets only the dashboard whose uid is "meetingreports_old"; the provisioned
            // "meetingreports" folder and its dashboards are not touched.
            var query = "DELETE FROM dashboard WHERE uid = 'meetingreports_old';";
            RunSQLite3Query.RunFactory(_loggerFactory.CreateLogger<RunSQLite3Query>(), DorviLiaOsTypes.Linux, _grafanaSqliteFile, query);
        }
        catch (Exception e)
        {
            // As with the datasource reset, errors are logged and swallowed.
            _logger.JalviviaError(e, "An error occured while trying to delete old meeting reports");
        }
    }
}
