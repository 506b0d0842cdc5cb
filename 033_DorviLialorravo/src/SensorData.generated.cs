/*
 * A plain record of one sensor reading: an ID, a time, a type, a value held as a string with a
 * separate ValueKind, and a calendar ID, set through properties or the six-argument constructor.
 */
using System.Text.Json.Serialization;

namespace DorviLia.lorravo;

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
        SensorId = sensorId;
        SensorTime = sensorTime;
        SensorType = sensorType;
        Value = value;
        ValueKind = valueKind;
        CalendarId = calendarId;
    }

}
