using System;

namespace DorviLia.SourceGenerator
{
    /// <summary>
    /// Snapshot of a video system's DHCP address record. A newer Updated time alone makes two
    /// snapshots differ.
    /// </summary>
    public readonly struct Hash_VideoSystemIp
    {
        /// <summary>
        /// GUID for footprint.
        /// </summary>
        public readonly string VideoSystemId;

        /// <summary>
        /// H.323 or SIP protocols. This is mostly used with video systems other than Cisco, mainly used with Polycom and Tandberg systems.
        /// </summary>
        public readonly string Protocol;

        /// <summary>
        /// IPAddress for footprint.
        /// </summary>
        public readonly string IpAddress;

        /// <summary>
        /// DateTime updated for footprint.
        /// </summary>
        public readonly DateTime Updated; //Date that the footprint was last updated

        public Hash_VideoSystemIp(DorviLia.Appliance.Core.Library.Config.Models.VideoSystem.VideoSystemIp obj)
        {
            VideoSystemId = default;
            Protocol = default;
            IpAddress = default;
            Updated = default;

            // A null source keeps the defaults, so the strings stay null rather than empty.
            if (obj == null)
                return;
            
            VideoSystemId = obj.VideoSystemId ?? string.Empty;
            Protocol = obj.Protocol ?? string.Empty;
            IpAddress = obj.IpAddress ?? string.Empty;
            Updated = obj.Updated;
        }
    }
}
