/*
 * Adds a scheduled meeting ID to a sensor reading; the other six values go through the base
 * constructor.
 */
namespace DorviLia.lorravo;

public class SensorDataExtended : SensorData
{
    public string ScheduledMeetingId { get; set; }

    public SensorDataExtended(string sensorId, DateTime sensorTime, string sensorType, string value, string valueKind, string calendarId, string scheduledmeetingid) : base(sensorId, sensorTime, sensorType, value, valueKind, calendarId)
    {
        ScheduledMeetingId = scheduledmeetingid;
    }
}
