/*
 * Plain string record describing one service instance: its id, name, type, role, version, machine,
 * license and configuration version, with no behaviour of its own.
 */
using System;

namespace DorviLia.ConferenceControl.Models
{
    public class HeartBeatConfig
    {
        public string ServiceId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Role { get; set; }
        public string Version { get; set; }
        public string MachineId { get; set; }
        public string Licenseinfo { get; set; }
        public string ConfigVersion { get; set; }
    }
}
