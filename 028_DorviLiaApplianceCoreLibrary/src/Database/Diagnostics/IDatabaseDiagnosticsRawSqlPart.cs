/*
 * Declares one awaitable, cancellable database round-trip latency call for diagnostics.
 */
namespace DorviLia.Appliance.Core.Library.Database.Diagnostics;

public interface IDatabaseDiagnosticsRawSqlPart
{
    Task DoRoundTripLatencyCall(CancellationToken ct = default);
}
