/*
 * Describes one container's host, type, version and last-seen time; LastSeenAt_utc defaults to the
 * moment of creation. Equals compares all five fields, including that timestamp, so two otherwise
 * identical reports created at different moments are unequal.
 */
#nullable enable
using System;

namespace DorviLia.Appliance.Core.Library.Container
{
    public class ContainerStatusData : IEquatable<ContainerStatusData>
    {
        public string? Hostname { get; set; }
        public string? HostIp { get; set; }

        public string? ContainerType { get; set; }
        public string? Version { get; set; }
        public DateTime? LastSeenAt_utc { get; set; } = DateTime.UtcNow;

        public bool Equals(ContainerStatusData? other)
        {
            if (other == null) return false;
            return this.Hostname == other.Hostname
                && this.HostIp == other.HostIp
                && this.ContainerType == other.ContainerType
                && this.Version == other.Version
                && this.LastSeenAt_utc == other.LastSeenAt_utc;
        }
    }
}
