using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.Config.Library.Models.Connections
{
    public class CiscoVCS : Connection
    {
        [JsonProperty("address"), StringLength(2048)]
        public string? Address { get; set; }

        [JsonProperty("username"), StringLength(2048)]
        public string? Username { get; set; }

        [JsonProperty("password"), StringLength(2048)]
        public string? Password { get; set; }

        public override void Decrypt()
        {
            Password = EncryptionHelper.tryDecrypt(Password);
        }

        public override void Encrypt()
        {
            Password = EncryptionHelper.tryEncrypt(Password);
        }

        public override void ObfuscatePass()
        {
            // Masks the password with one asterisk per character, so a 6-character password
            // becomes six asterisks and a null password becomes an empty string.
            Password = "".PadRight(Password?.Length ?? 0, '*');
        }
    }
}
