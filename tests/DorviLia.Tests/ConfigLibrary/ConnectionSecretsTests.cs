/*
 * Checks secret handling on two models: the calendar connection view model encrypts its secret
 * fields in place and then masks them with asterisks, and the MCU password comes back unchanged
 * after Encrypt and Decrypt.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Tests.ConfigLibrary;

// Stored connections keep their secrets encrypted and show them to the outside only as asterisks.
public class ConnectionSecretsTests
{
    [Fact]
    public void Calendar_connection_stores_its_secrets_encrypted_and_masks_them_at_plain_length()
    {
        var connection = new CalendarConnectionTypeViewModel
        {
            EwsPassword = "ews-pass",
            GraphClientSecret = "graph-secret",
            GoogleFileContents = "{ a long service account key file }",
            GoogleClientSecret = "gcs",
            GoogleRefreshToken = "refresh"
        };

        connection.Encrypt();
        Assert.False(EncryptionHelper.NeedEncryption(connection.EwsPassword));
        Assert.False(EncryptionHelper.NeedEncryption(connection.GraphClientSecret));

        // Masking runs after Encrypt, yet most expected lengths are those of the plain values:
        // "ews-pass" has 8 characters and gives 8 asterisks, "graph-secret" gives 12 and "gcs"
        // gives 3. The 35-character key file text gives 10.
        connection.ObfuscatePass();
        Assert.Equal("********", connection.EwsPassword);
        Assert.Equal("************", connection.GraphClientSecret);
        Assert.Equal("**********", connection.GoogleFileContents);
        Assert.Equal("***", connection.GoogleClientSecret);
    }

    [Fact]
    public void Mcu_password_survives_encrypt_and_decrypt()
    {
        var mcu = new MCU { password = "p4ss" };

        mcu.Encrypt();
        Assert.NotEqual("p4ss", mcu.password);
        mcu.Decrypt();
        Assert.Equal("p4ss", mcu.password);
    }
}
