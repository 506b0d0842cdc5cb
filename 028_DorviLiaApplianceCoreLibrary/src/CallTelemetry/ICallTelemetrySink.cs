namespace DorviLia.Appliance.Core.Library.CallTelemetry;

public interface ICallTelemetrySink
{
    /// <summary>
    /// Hands one telemetry item on for publishing; it does not wait for the send.
    /// </summary>
    void Emit(CallTelemetry telemetry);
}
