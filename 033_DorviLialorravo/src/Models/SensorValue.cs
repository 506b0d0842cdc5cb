/*
 * Value type for one timestamped sensor reading; as a struct, each assignment copies it.
 */
using System;

namespace DorviLia.lorravo.Models
{
    public struct SensorValue
    {
        public string? SensorId { get; set; }
        public string? SensorType { get; set; }
        public string? Value { get; set; }
        public DateTime Time { get; set; }
    }
}
