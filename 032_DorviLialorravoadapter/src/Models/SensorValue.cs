/*
 * A sensor reading held as a value type, so each copy is independent.
 */
namespace DorviLia.lorravoadapter.Models;

using System;

public struct SensorValue
{
    public string SensorId { get; set; }
    public string SensorType { get; set; }
    public string Value { get; set; }
    public DateTime Time { get; set; }
}
