/*
 * Implements a setup command that either prints help, writes the Keycloak config file, reports
 * whether Keycloak authentication is active, or turns it on. Execute picks one action from the
 * argument keys and returns its boolean result as the command's outcome. The enable path reads the
 * current configuration, fills the authentication settings with fixed realm and client ids plus
 * the supplied key and secret, then stores and deploys them inside one database transaction.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;
using DorviLia.Config.Library.DB;
using DorviLia.Core.Library;
using Newtonsoft.Json;
using DbConfig = DorviLia.Config.Library.Models.DatabaseModels.Config;

namespace DorviLia.SetupTools.Commands;

internal class KeycloakSetupCommand : ISetupCommand
{
    private readonly IConfigReader _configReader;
    private readonly ILogger<KeycloakConf> _keycloakConfLogger;
    private readonly IDbConnectionFactory _dbConnectionFactory;
    private readonly IDbHandlerConfigV1 _configDbHandler;

    public KeycloakSetupCommand(
        IConfigReader configReader,
        ILogger<KeycloakConf> keycloakConfLogger,
        IDbConnectionFactory dbConnectionFactory,
        IDbHandlerConfigV1 configDbHandler)
    {
        _configReader = configReader;
        _keycloakConfLogger = keycloakConfLogger;
        _dbConnectionFactory = dbConnectionFactory;
        _configDbHandler = configDbHandler;
    }

    /// <summary>
    /// Help wins over everything else, and then only the first matching key in the order
    /// create-conf, is-enabled, is-disabled, enable runs. For example, passing both is-enabled and
    /// enable only performs the check. If no key matches, the method returns false.
    /// </summary>
    public async Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
    {
        if (isHelp)
        {
            PrintHelp();
            return true;
        }

        if (arguments.ContainsKey("create-conf"))
        {
            return CreateKeycloakConf();
        }

        if (arguments.ContainsKey("is-enabled"))
        {
            return IsKeycloakEnabled();
        }

        if (arguments.ContainsKey("is-disabled"))
        {
            return IsKeycloakDisabled();
        }

        if (arguments.ContainsKey("enable"))
        {
            return await EnableKeycloak(arguments);
        }

        Console.WriteLine("Missing Keycloak setup action. Use --create-conf, --is-enabled, --is-disabled or --enable.");
        return false;
    }

    private static void PrintHelp()
    {
        Console.WriteLine("Keycloak setup options:");
        Console.WriteLine("  --m=keycloaksetup --create-conf");
        Console.WriteLine("  --m=keycloaksetup --is-enabled");
        Console.WriteLine("  --m=keycloaksetup --is-disabled");
        Console.WriteLine("  --m=keycloaksetup --enable --publickey=<key> --analyzeclientsecret=<secret>");
    }

    /// <summary>
    /// Returns true whether or not the file changed, so only a thrown exception signals failure
    /// here. The OS type is fixed to LinuxDocker.
    /// </summary>
    private bool CreateKeycloakConf()
    {
        var configuration = _configReader.GetConfigDirect();
        IConfigurationManager configManager = new KeycloakConf(_keycloakConfLogger, DorviLiaOsTypes.LinuxDocker);

        var changed = configManager.Create(configuration);
        Console.WriteLine(changed ? "Keycloak config file written." : "Keycloak config file unchanged.");
        return true;
    }

    /// <summary>
    /// The return value carries the check result, so a caller can branch on it.
    /// </summary>
    private bool IsKeycloakEnabled()
    {
        var configuration = _configReader.GetConfigDirect();
        var enabled = configuration.IsKeycloakAuthActive;
        Console.WriteLine(enabled ? "Keycloak authentication is enabled." : "Keycloak authentication is not enabled.");
        return enabled;
    }

    /// <summary>
    /// Prints the same message as IsKeycloakEnabled but returns the inverse, so "not enabled"
    /// yields true.
    /// </summary>
    private bool IsKeycloakDisabled()
    {
        var configuration = _configReader.GetConfigDirect();
        var enabled = configuration.IsKeycloakAuthActive;
        Console.WriteLine(enabled ? "Keycloak authentication is enabled." : "Keycloak authentication is not enabled.");
        return !enabled;
    }

    /// <summary>
    /// Both arguments are validated before any configuration is read, so a missing one fails
    /// without side effects.
    /// </summary>
    private async Task<bool> EnableKeycloak(Dictionary<string, string> arguments)
    {
        if (!TryGetRequiredArgument(arguments, "publickey", out var publicKey))
        {
            Console.WriteLine("Missing argument --publickey");
            return false;
        }

        if (!TryGetRequiredArgument(arguments, "analyzeclientsecret", out var analyzeClientSecret))
        {
            Console.WriteLine("Missing argument --analyzeclientsecret");
            return false;
        }

        var configuration = _configReader.GetConfigDirect();
        // Existing authentication settings are reused, so fields not set below keep their stored
        // values. A fresh object is used only when none is stored.
        var authTypeInformation = configuration.GetSingleConfiguration<AuthTypeInformation>(ConfigIds.AuthenticationInformation) ?? new AuthTypeInformation();
        // The address is derived from the ApplianceExternalAddress setting. An empty or whitespace
        // result aborts before anything is written.
        var serverAddress = KeycloakServerAddressGenerator.GetKeycloakServerAddress(configuration.GetSingleConfiguration<string>(ConfigIds.ApplianceExternalAddress));
        if (string.IsNullOrWhiteSpace(serverAddress))
        {
            Console.WriteLine("Unable to determine Keycloak server address from external address config or IP.");
            return false;
        }

        authTypeInformation.KeycloakOn = true;
        authTypeInformation.Realm = "DorviLia";
        authTypeInformation.ServerAddress = serverAddress;
        authTypeInformation.ConfigClientId = "DorviLiaConfig";
        authTypeInformation.AnalyzeClientId = "DorviLiaAnalyze";
        authTypeInformation.ControlClientId = "DorviLiaControl";
        authTypeInformation.PublicKey = publicKey;
        authTypeInformation.AnalyzeClientSecret = analyzeClientSecret;
        // Keeps any existing basic authentication info and creates an empty one only when it is
        // null.
        authTypeInformation.basicAuthenticationInfo ??= new BasicAuthenticationInfo();

        // The migration record is added only with this flag. Its password comes from the
        // KEYCLOAK_PASSWORD environment variable and is null if that variable is unset.
        if (arguments.ContainsKey("bootstrapped-during-upgrade"))
        {
            authTypeInformation.KeycloakBootstrapMigration = new KeycloakBootstrapMigrationInfo
            {
                BootstrappedDuringUpgrade = true,
                ShowCredentials = true,
                BootstrapPassword = Environment.GetEnvironmentVariable("KEYCLOAK_PASSWORD"),
                CreatedUtc = DateTime.UtcNow
            };
        }

        await SaveAndPublishAuthConfig(authTypeInformation);
        Console.WriteLine("Keycloak authentication has been enabled and published.");
        return true;
    }

    /// <summary>
    /// Whitespace-only values count as missing, and value is set to null on failure. For example, "
    /// abc " yields "abc" and true, while "  " yields null and false.
    /// </summary>
    private static bool TryGetRequiredArgument(Dictionary<string, string> arguments, string key, out string value)
    {
        if (arguments.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
        {
            value = value.Trim();
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Encrypt runs on the caller's object before serialization, so the stored JSON reflects its
    /// state after that call and the object itself is modified.
    /// </summary>
    private async Task SaveAndPublishAuthConfig(AuthTypeInformation authTypeInformation)
    {
        authTypeInformation.Encrypt();

        using var db = _dbConnectionFactory.GetDbConnection();
        // The connection must be open before BeginTransaction can start a transaction on it.
        db.Open();
        using var transaction = db.BeginTransaction();

        var configEntry = new DbConfig
        {
            ConfigId = (int)ConfigIds.AuthenticationInformation,
            Value = JsonConvert.SerializeObject(authTypeInformation),
            DataFreshness = DateTime.UtcNow
        };

        // The update and the deploy share one transaction, and Commit follows both. If either
        // throws, the using declarations dispose the transaction without committing.
        await _configDbHandler.UpdateConfigs(new List<DbConfig> { configEntry }, transaction);
        await _configDbHandler.DeployConfiguration("Enable Keycloak authentication with CLI", transaction);
        transaction.Commit();
    }
}
