/*
 * Pairs a telemetry value, held as a string, with the name of its data type.
 */
namespace DorviLia.Appliance.Core.Library.CallTelemetry;

public class CallTelemetryValue
{
    public string Value { get; set; }

    public string DataType { get; set; }
}
