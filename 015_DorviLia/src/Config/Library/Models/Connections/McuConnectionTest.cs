using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models.Connections
{
    /// <summary>
    /// Payload for when testing connection.
    /// </summary>
    public class McuConnectionTest : PayloadBase
    {
        /// <summary>
        /// MCU Connection
        /// </summary>
        [ValidateObject]
        public MCU Connection { get; set; }
    }
}
