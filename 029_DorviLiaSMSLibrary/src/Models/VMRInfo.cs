using static DorviLia.Appliance.Core.Library.Models.Core.Matching.Matchinginput;

namespace DorviLia.SMS.Library.Models
{
    /// <summary>
    /// Preprovisioned VMR details. The interface properties are JsonIgnore, so only Uri, NumericUri
    /// and the pins are serialized.
    /// </summary>
    public class VMRInfo : IPreprovisionedvmrInfoInterface
    {

        // Properties to complete the implemented Interface
        /// <summary>
        /// Indicates, if the VMR is prereserved.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsPreProvisioned { get; set; }

        /// <summary>
        /// Gets or sets the vmr pool id.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string VMRPoolId { get; set; }

        public string Uri { get; set; }
        public string NumericUri { get; set; }
        /// <summary>
        /// Pins are int, so leading zeros are lost: "0123" is stored as 123.
        /// </summary>
        public int HostPin { get; set; }
        public int GuestPin { get; set; }

    }
}
