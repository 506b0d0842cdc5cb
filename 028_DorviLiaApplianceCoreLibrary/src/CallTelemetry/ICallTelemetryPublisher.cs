namespace DorviLia.Appliance.Core.Library.CallTelemetry;

public interface ICallTelemetryPublisher
{
    Task Send(CallTelemetry telemetry);

    /// <summary>
    /// Sends the items as one batch.
    /// </summary>
    Task Send(IReadOnlyCollection<CallTelemetry> telemetry);
}
