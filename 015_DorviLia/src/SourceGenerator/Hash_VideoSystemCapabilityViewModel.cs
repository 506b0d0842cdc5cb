namespace DorviLia.SourceGenerator
{
    /// <summary>
    /// Snapshot of detected capabilities, where null means not applicable.
    /// </summary>
    public readonly struct Hash_VideoSystemCapabilityViewModel
    {
        /// <summary>
        /// Whether or not DHCP is enabled OR not applicable.
        /// true: DHCP is enabled
        /// false: DHCP is disabled
        /// null: N/A - This video system does not determine if DHCP is enabled or not.
        /// </summary>
        public readonly bool? DHCP;

        /// <summary>
        /// Whether or not this video system supports people count detection.
        /// true: People count detection is supported
        /// false: People count detection is NOT supported
        /// null: N/A - This video system does not determine if it supports PC or not.
        /// </summary>
        public readonly bool? PeopleCount;

        public Hash_VideoSystemCapabilityViewModel(DorviLia.Appliance.Core.Library.Config.Models.VideoSystem.VideoSystemCapabilityViewModel obj)
        {
            DHCP = default;
            PeopleCount = default; 

            // A null source leaves both values null, so it cannot be told apart from a source that
            // reports both as not applicable.
            if (obj == null)
                return;
            DHCP = obj.DHCP;
            PeopleCount = obj.PeopleCount;
        }
    }
}
