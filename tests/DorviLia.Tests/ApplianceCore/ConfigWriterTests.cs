/*
 * Builds Keycloak and nginx configuration text from hand-made sets of changed settings and checks
 * lines in it. Settings encodes each value the way stored configuration holds it: a plain string
 * is serialized as a JSON string, while text starting with [ or { is passed on as JSON. The
 * Keycloak test swaps in bootstrap data through a static override and resets it afterwards. For
 * that reason the class joins the StaticBootstrap collection, so that xUnit does not run it in
 * parallel with the other classes in that collection.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;
using DorviLia.Core.Library;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace DorviLia.Tests.ApplianceCore;

// The nginx and Keycloak files that the Configbot writers make from given settings.
[Collection("StaticBootstrap")]
public class ConfigWriterTests
{
    private static ChangedConfigurationSet Settings(int setId, params (ConfigIds id, object value)[] values) => new()
    {
        ConfigurationSetId = setId,
        ChangedApplications = [ApplicationTypes.GENERAL],
        ConfigurationSettings = values.Select(v => new ConfigurationSetting
        {
            ConfigId = (int)v.id,
            Value = v.value as string is { } s && !s.StartsWith('[') && !s.StartsWith('{') ? JsonConvert.SerializeObject(s) : v.value.ToString()
        }).ToList()
    };

    [Fact]
    public void KeycloakConfTakesTheKeycloakDatabaseFromTheBootstrapAndTheHostnameFromTheExternalAddress()
    {
        // The database passwords are given encrypted, as the bootstrap content holds them, and the
        // assertions below expect KeycloakConf to write them out decrypted.
        StaticConfigurations.BootstrapPersistentDataOverride = BootstrapPersistentData.CreateDirectlyFromBootstrapContentString(
            "DBHOSTNAME=db.example.test\nDBPORT=5433\nDBNAME=main\nDBUSERNAME=apps\n" +
            $"DBPASSWORD={EncryptionHelper.Encrypt("apps-pw")}\nKEYCLOAKDBNAME=kcdb\nKEYCLOAKDBUSERNAME=kcuser\n" +
            $"KEYCLOAKDBPASSWORD={EncryptionHelper.Encrypt("kc-pw")}\n");
        try
        {
            var conf = new KeycloakConf(NullLogger<KeycloakConf>.Instance, DorviLiaOsTypes.Linux);
            var lines = conf.GetConfig(Settings(1, (ConfigIds.Network_External_Ip_Address, "suite.example.test")))
                .Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            Assert.Contains("hostname=https://suite.example.test/keycloak", lines);
            Assert.Contains("http-enabled=true", lines);
            Assert.Contains("http-host=127.0.0.1", lines);
            Assert.Contains("http-port=5080", lines);
            Assert.Contains("http-relative-path=/keycloak", lines);
            Assert.Contains("db=postgres", lines);
            Assert.Contains("db-url-host=db.example.test", lines);
            Assert.Contains("db-url-port=5433", lines);
            Assert.Contains("db-url-database=kcdb", lines);
            Assert.Contains("db-username=kcuser", lines);
            Assert.Contains("db-password=kc-pw", lines);
        }
        finally
        {
            StaticConfigurations.BootstrapPersistentDataOverride = null;
        }
    }

    [Fact]
    public void NginxProtectsConfigAndControlWithBasicAuthUntilKeycloakIsOn()
    {
        var nginx = new SuiteNginxConf(NullLoggerFactory.Instance, DorviLiaOsTypes.Linux);

        var withoutKeycloak = nginx.GetConfig(Settings(1));
        Assert.Contains("auth_basic \"Control Tool\";", withoutKeycloak);
        Assert.Contains("auth_basic \"Config Tool\";", withoutKeycloak);
        // The default rate limit, 1000 a second, with a burst of 20% of it.
        Assert.Contains("rate=1000r/s;", withoutKeycloak);
        Assert.Contains("burst=200 nodelay;", withoutKeycloak);

        var withKeycloak = nginx.GetConfig(Settings(2,
            (ConfigIds.General_Settings_Authentication_Type, "{\"KeycloakOn\": true}"),
            (ConfigIds.General_Settings_Key_value_pairs, "[{\"Id\": \"suite.nginxratelimit.per.second\", \"Name\": \"250\"}]")));
        Assert.DoesNotContain("auth_basic \"Control Tool\";", withKeycloak);
        Assert.DoesNotContain("auth_basic \"Config Tool\";", withKeycloak);
        // The key-value pair sets the rate to 250 a second, and the burst follows at 20% of it:
        // 250 × 0.2 = 50.
        Assert.Contains("rate=250r/s;", withKeycloak);
        Assert.Contains("burst=50 nodelay;", withKeycloak);
    }

    [Fact]
    public void NginxProtectsTheConfigMigrationPageOnlyAfterKeycloakWasBootstrappedDuringAnUpgrade()
    {
        var nginx = new SuiteNginxConf(NullLoggerFactory.Instance, DorviLiaOsTypes.Linux);
        var migrated = nginx.GetConfig(Settings(3, (ConfigIds.General_Settings_Authentication_Type,
            "{\"KeycloakOn\": true, \"KeycloakBootstrapMigration\": {\"BootstrappedDuringUpgrade\": true}}")));

        // The text is cut from the location's start to its first closing brace, so the assertion
        // sees only that block's directives.
        var migrationLocation = migrated[migrated.IndexOf("location = /configv2/config-migrated")..];
        migrationLocation = migrationLocation[..migrationLocation.IndexOf('}')];
        Assert.Contains("auth_basic \"Config Tool\";", migrationLocation);
        // Keycloak is on, so the Control Tool basic auth must be absent everywhere.
        Assert.DoesNotContain("auth_basic \"Control Tool\";", migrated);
    }
}

/// <summary>
/// The definition only names the group; xUnit runs the test classes of one collection one after
/// another rather than in parallel.
/// </summary>
[CollectionDefinition("StaticBootstrap")]
public class StaticBootstrapCollection
{
}
