/*
 * Holds Webex client credentials and a refresh token, each limited to 2048 characters. Only
 * webexClientSecret goes through EncryptionHelper in Encrypt and Decrypt, while webexClientId and
 * refreshToken stay as set.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.SourceGenerator;
using DorviLia.Validation;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    // Webex Service Connection
    public class WebexConnection : Connection
    {
        [StringLength(2048)]
        [StigInputValidation]
        public string webexClientId { get; set; }
        [StringLength(2048)]
        [StigInputValidation]
        public string webexClientSecret { get; set; }
        [StringLength(2048)]
        [StigInputValidation]
        public string refreshToken { get; set; }

        public override void Decrypt()
        {
            webexClientSecret = EncryptionHelper.tryDecrypt(webexClientSecret);
        }

        public override void Encrypt()
        {
            webexClientSecret = EncryptionHelper.tryEncrypt(webexClientSecret);
        }

        /// <summary>
        /// Decrypts first so that the asterisk mask matches the plaintext secret length, then
        /// overwrites the secret in place.
        /// </summary>
        public override void ObfuscatePass()
        {
            Decrypt();
            webexClientSecret = "".PadRight(webexClientSecret.Length, '*');
        }
        
    }
}
