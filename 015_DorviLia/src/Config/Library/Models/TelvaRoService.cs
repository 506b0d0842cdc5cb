/*
 * Plain record describing one service instance, including its identity, role, host, versions and
 * last-seen times. LastSeen and LastSeenUtc are separate values that this class does not convert
 * between.
 */
using System;

namespace DorviLia.Config.Library.Models
{
    public class TelvaRoService
    {
        public string ServiceId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Role { get; set; }
        public string Server { get; set; }
        public string Version { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string MachineId { get; set; }
        public string LicenseInfo { get; set; }
        public string ConfigVersion { get; set; }
    }
}
