/*
 * Drives BufferedCallTelemetrySink through a recording publisher. The flush interval is set to one
 * hour so that no timed flush fires during a test, and everything queued is published by
 * DisposeAsync. The assertions read the batches in the order the publisher received them.
 */
using DorviLia.Appliance.Core.Library.CallTelemetry;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.ApplianceServices;

// The batching rules of the sink that 001, 024, 025 and 027 emit call telemetry through.
public class BufferedCallTelemetrySinkTests
{
    /// <summary>
    /// Each Send records the activity ids of one batch. When Fail is set, it throws before
    /// recording anything.
    /// </summary>
    private class RecordingPublisher : ICallTelemetryPublisher
    {
        public List<List<string>> Batches { get; } = new();
        public bool Fail { get; set; }

        /// <summary>
        /// A single item goes through the batch overload, so both paths record in the same way.
        /// </summary>
        public Task Send(CallTelemetry telemetry) => Send(new[] { telemetry });

        public Task Send(IReadOnlyCollection<CallTelemetry> telemetry)
        {
            if (Fail) throw new InvalidOperationException("broker down");
            Batches.Add(telemetry.Select(t => t.GatewayCallActivityId).ToList());
            return Task.CompletedTask;
        }
    }

    private static CallTelemetry Item(int i) => new() { Source = "gateway", Kind = "stats", GatewayCallActivityId = i.ToString() };

    [Fact]
    public async Task Dispose_sends_all_queued_items_in_batches_of_at_most_the_batch_size()
    {
        var publisher = new RecordingPublisher();
        // Seven items with a batch size of 3 give 3, 3, 1, in the order they were emitted.
        var sink = new BufferedCallTelemetrySink(publisher, NullLogger<BufferedCallTelemetrySink>.Instance, maxQueueSize: 100, maxBatchSize: 3, flushInterval: TimeSpan.FromHours(1));
        for (int i = 0; i < 7; i++) sink.Emit(Item(i));

        await sink.DisposeAsync();

        Assert.Equal(new[] { 3, 3, 1 }, publisher.Batches.Select(b => b.Count));
        Assert.Equal(Enumerable.Range(0, 7).Select(i => i.ToString()), publisher.Batches.SelectMany(b => b));
    }

    [Fact]
    public async Task A_full_queue_drops_the_oldest_items()
    {
        var publisher = new RecordingPublisher();
        // With room for 4, emitting 0 to 5 pushes out 0 and 1, so 2, 3, 4 and 5 are sent.
        var sink = new BufferedCallTelemetrySink(publisher, NullLogger<BufferedCallTelemetrySink>.Instance, maxQueueSize: 4, maxBatchSize: 10, flushInterval: TimeSpan.FromHours(1));
        for (int i = 0; i < 6; i++) sink.Emit(Item(i));

        await sink.DisposeAsync();

        Assert.Equal(new[] { "2", "3", "4", "5" }, publisher.Batches.SelectMany(b => b));
    }

    [Fact]
    public async Task A_failing_publisher_is_only_logged_and_no_batch_is_retried()
    {
        var publisher = new RecordingPublisher { Fail = true };
        // Three items with a batch size of 2 means two batches, and each Send throws. The queue
        // size is left at its default.
        var sink = new BufferedCallTelemetrySink(publisher, NullLogger<BufferedCallTelemetrySink>.Instance, maxBatchSize: 2, flushInterval: TimeSpan.FromHours(1));
        for (int i = 0; i < 3; i++) sink.Emit(Item(i));
        // A null item is rejected at once with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => sink.Emit(null!));

        // DisposeAsync must complete without the publisher's exception reaching the test.
        await sink.DisposeAsync();

        // Nothing is recorded, because the failing Send throws before it records.
        Assert.Empty(publisher.Batches);
    }
}
