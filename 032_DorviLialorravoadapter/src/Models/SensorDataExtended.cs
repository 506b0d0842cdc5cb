/*
 * A sensor reading with a scheduled meeting id, returned as the IData for sensor events. It has no
 * parameterless constructor, so Json.NET builds it through this constructor, matching JSON
 * properties to the parameter names.
 */
using DorviLia.Core.Library.Models.CDR;

namespace DorviLia.lorravoadapter.Models;

public class SensorDataExtended : SensorData, IData
{
    public string ScheduledMeetingId { get; set; }

    public SensorDataExtended(string sensorId, DateTime sensorTime, string sensorType, string value, string valueKind, string calendarId, string scheduledmeetingid) : base(sensorId, sensorTime, sensorType, value, valueKind, calendarId)
    {
        ScheduledMeetingId = scheduledmeetingid;
    }
}
