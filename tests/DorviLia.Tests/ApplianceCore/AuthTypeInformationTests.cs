using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.Tests.ApplianceCore;

public class AuthTypeInformationTests
{
    [Fact]
    public void Secrets_are_stored_encrypted_once_and_read_back_plain()
    {
        var auth = new AuthTypeInformation
        {
            KeycloakOn = true,
            AnalyzeClientSecret = "analyze-secret",
            basicAuthenticationInfo = new BasicAuthenticationInfo { Username = "admin", Password = "pw-123" }
        };

        auth.Encrypt();
        var stored = auth.AnalyzeClientSecret;
        // Calling Encrypt again must leave the value unchanged, which the assertion checks against
        // the value kept after the first call.
        auth.Encrypt();

        Assert.StartsWith(EncryptionHelper.EncryptionStart, stored);
        Assert.Equal(stored, auth.AnalyzeClientSecret);
        auth.Decrypt();
        Assert.Equal("analyze-secret", auth.AnalyzeClientSecret);
        // Decrypt must also reach the password nested in the basic authentication info, and the
        // username must come back as it was given.
        Assert.Equal("pw-123", auth.basicAuthenticationInfo.Password);
        Assert.Equal("admin", auth.basicAuthenticationInfo.Username);
    }

    [Fact]
    public void Masking_hides_every_secret_character_and_keeps_the_rest()
    {
        var auth = new AuthTypeInformation
        {
            Realm = "DorviLia",
            AnalyzeClientSecret = "abcdef",
            basicAuthenticationInfo = new BasicAuthenticationInfo { Username = "admin", Password = "pw" },
            KeycloakBootstrapMigration = new KeycloakBootstrapMigrationInfo { BootstrapPassword = "boot" }
        };

        auth.ObfuscatePass();

        Assert.Equal("******", auth.AnalyzeClientSecret);
        Assert.Equal("**", auth.basicAuthenticationInfo.Password);
        Assert.Equal("****", auth.KeycloakBootstrapMigration.BootstrapPassword);
        Assert.Equal("admin", auth.basicAuthenticationInfo.Username);
        Assert.Equal("DorviLia", auth.Realm);
    }
}
