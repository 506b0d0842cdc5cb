/*
 * Checks EncryptionHelper's round trip and its marker-based handling of text that is already
 * encrypted or still plain.
 */
using DorviLia.Appliance.Core.Library;

namespace DorviLia.Tests.Core;

// The bootstrap password and the stored server secrets go through EncryptionHelper.
public class EncryptionHelperTests
{
    [Fact]
    public void Encrypted_secret_decrypts_to_the_plain_text_and_needs_no_more_encryption()
    {
        var cipher = EncryptionHelper.Encrypt("s3cret pass");

        Assert.StartsWith(EncryptionHelper.EncryptionStart, cipher);
        Assert.Equal("s3cret pass", EncryptionHelper.Decrypt(cipher));
        Assert.False(EncryptionHelper.NeedEncryption(cipher));
        // tryEncrypt returns marked text as it is, so encrypting twice does not wrap a cipher in a
        // second layer.
        Assert.Equal(cipher, EncryptionHelper.tryEncrypt(cipher));
    }

    [Fact]
    public void Plain_text_is_left_as_it_is_by_tryDecrypt_and_needs_encryption()
    {
        Assert.Equal("plain", EncryptionHelper.tryDecrypt("plain"));
        Assert.True(EncryptionHelper.NeedEncryption("plain"));
        // Empty input stays empty instead of becoming a marked cipher.
        Assert.Equal("", EncryptionHelper.Encrypt(""));
    }
}
