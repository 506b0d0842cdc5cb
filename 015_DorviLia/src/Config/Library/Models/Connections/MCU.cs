using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Validation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.Connections
{
    /// <summary>
    /// A physical connection to an MCU product
    /// </summary>
    public class MCU : Connection
    {
        #region Properties

        /// <summary>
        ///     Hostname or IP of MCU to connect to
        ///     (Depending on the MCU product this may become our "default" MCU,
        ///     which will be used as a fallback by SFB Mya, GW, WC3 and other endpoints,
        ///     but only if there isn't a "standard logic" McuCloud for the relevant endpoint type.)
        ///     (Note, keep this in sync with GWRes.ini)
        /// </summary>
        [StringLength(2048)]
        public string address { get; set; }

        /// <summary>
        ///     Username (not domain logon) to use to authenticate with MCU
        /// </summary>
        [StringLength(2048)]
        public string username { get; set; }

        /// <summary>
        ///     Password to use to authenticate with MCU
        /// </summary>
        [StringLength(2048)]
        public string password { get; set; }

        /// <summary>
        ///     Is this MCU our default MCU?
        ///     (Depending on the MCU product this may become our "default" MCU,
        ///     which will be used as a fallback by SFB Mya, GW, WC3 and other endpoints,
        ///     but only if there isn't a "standard logic" McuCloud for the relevant endpoint type.)
        ///     (Note, keep this in sync with GWRes.ini)
        /// </summary>
        [JsonProperty("default")]
        public bool isDefault { get; set; }

        /// <summary>
        ///     Default Dailout Location for services (optional)
        /// </summary>
        [StringLength(2048)]
        public string defaultDialoutLocation { get; set; }

        /// <summary>
        ///     Locations (optional)
        /// </summary>
        [ListOfStringMaxLength(256, 256)]
        public List<string> locations { get; set; }

        /// <summary>
        ///     Reverse Proxy (optional)
        /// </summary>
        [StringLength(2048)]
        public string pexipReverseProxy { get; set; }

        /// <summary>
        ///     Filter Tag (optional)
        /// </summary>
        [StringLength(2048)]
        public string cdrTag { get; set; }

        /// <summary>
        ///     Master Node Id (optional)
        /// </summary>
        [StringLength(2048)]
        public string masterNodeId { get; set; }

        /// <summary>
        ///     Collect Call Detail Records
        /// </summary>
        public bool cdrEnableCollecting { get; set; }

        #endregion

        #region 'Constructors'

        /// <summary>
        ///     Default Constructor
        /// </summary>
        public MCU()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Try to decrypt the passwords that are stored encrypted.
        /// </summary>
        public override void Decrypt()
        {
            password = EncryptionHelper.tryDecrypt(password);
        }

        /// <summary>
        ///     Try to encrypt the fields that should be stored encrypted.
        /// </summary>
        public override void Encrypt()
        {
            password = EncryptionHelper.tryEncrypt(password);
        }

        /// <summary>
        ///     Obfuscate the sensitive parts of the connection that shouldn't be exposed to the outside world
        /// </summary>
        public override void ObfuscatePass()
        {
            Decrypt();
            password = "".PadRight(password.Length, '*');
        }

        #endregion
    }
}
