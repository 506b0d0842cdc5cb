/*
 * Declares static System.Diagnostics.Metrics instruments on a single Meter named join-by-id, which
 * a listener or exporter subscribes to by that name; callers record values through the static
 * properties.
 */
using System.Diagnostics.Metrics;

namespace DorviLia.JoinById;

public static class Metrics
{
    public const string MeterName = "join-by-id";
    private static Meter _meter = new Meter(MeterName);

    public static Histogram<double> AllCalendarsSyncTimeSec { get; } = _meter.CreateHistogram<double>("AllCalendarsSyncTimeSec");

    public static Histogram<double> MatchingEngineTimeSec { get; } = _meter.CreateHistogram<double>("MatchingEngineTimeSec");

    /// <summary>
    /// Incremented and decremented by ProvisioningQueue on each enqueue and dequeue, so it follows
    /// the queue length.
    /// </summary>
    public static UpDownCounter<int> ProvisioningQueueSize { get; } = _meter.CreateUpDownCounter<int>("ProvisioningQueueSize");

    /// <summary>
    /// Stays null until InitializeCalendarUpdatesQueueSizeCounter runs; the callback given there is
    /// read each time the instrument is observed.
    /// </summary>
    public static ObservableUpDownCounter<int> CalendarUpdatesQueueSize { get; private set; } = null!;

    public static Histogram<double> ProvisioningTimeSec { get; } = _meter.CreateHistogram<double>("ProvisioningTimeSec");

    public static Counter<int> GatewaysProvisioned { get; } = _meter.CreateCounter<int>("GatewaysProvisioned");

    public static Counter<int> MeetingUpdates { get; } = _meter.CreateCounter<int>("MeetingUpdates");

    public static Counter<int> CacheHits { get; } = _meter.CreateCounter<int>("CacheHits");

    public static Counter<int> CacheMisses { get; } = _meter.CreateCounter<int>("CacheMisses");

    public static UpDownCounter<int> CalendarCount { get; } = _meter.CreateUpDownCounter<int>("CalendarCount");

    /// <summary>
    /// Should be called immediately after DI container has been initialized
    /// </summary>
    public static void InitializeCalendarUpdatesQueueSizeCounter(Func<int> observeValue)
    {
        CalendarUpdatesQueueSize = _meter.CreateObservableUpDownCounter<int>("CalendarUpdatesQueueSize", observeValue);
    }
}
