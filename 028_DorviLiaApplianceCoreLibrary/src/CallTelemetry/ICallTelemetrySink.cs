namespace DorviLia.Appliance.Core.Library.CallTelemetry;

public interface ICallTelemetrySink
{
    /// <summary>
    /// Hands one record over for sending; it does not wait for the send.
    /// </summary>
    void Emit(CallTelemetry telemetry);
}
