/*
 * Carries one sensor reading: a sensor id, a time, a type, a value as text with its kind, and a
 * calendar id. The parameterless constructor leaves every property at its default, while the other
 * copies its six arguments in order.
 */
namespace DorviLia.lorravoadapter.Models;

using System;

using DorviLia.Config.Library.Models.EndpointEvents;

public class SensorData
{
    public string SensorId { get; set; }
    public DateTime SensorTime { get; set; }
    public string SensorType { get; set; }
    public string Value { get; set; }
    public string ValueKind { get; set; }
    public string CalendarId { get; set; }

    public SensorData()
    {
    }

    public SensorData(string sensorId, DateTime sensorTime, string sensorType, string value, string valueKind, string calendarId)
    {
        this.SensorId = sensorId;
        this.SensorTime = sensorTime;
        this.SensorType = sensorType;
        this.Value = value;
        this.ValueKind = valueKind;
        this.CalendarId = calendarId;
    }
}
