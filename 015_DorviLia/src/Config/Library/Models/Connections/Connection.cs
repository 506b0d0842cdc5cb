using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
    /// <summary>
    /// One stored connection of the Connections config row. The subclasses (calendar, MCU, VCS,
    /// Webex, gateway) add their settings and protect their secrets.
    /// </summary>
    public class Connection
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public ConnectionType ConnectionType { get; set; }

        public bool AllowMultiple { get; set; }

        public bool? Connected { get; set; }

        public bool Enabled { get; set; }

        public List<APIIntegration>? ApiIntegration { get; set; }

        /// <summary>
        ///     Try to decrypt the fields that are stored encrypted.
        /// </summary>
        public virtual void Decrypt()
        {
        }

        /// <summary>
        ///     Try to encrypt the fields that should be stored encrypted.
        /// </summary>
        public virtual void Encrypt()
        {
        }

        /// <summary>
        ///     Obfuscate the sensitive parts of the connection that shouldn't be exposed to the outside world
        /// </summary>
        public virtual void ObfuscatePass()
        {
        }
    }
}
