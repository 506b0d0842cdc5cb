/*
 * Queues call telemetry in a bounded in-memory channel and publishes it in batches from one
 * background worker that the constructor starts. Emit writes from any thread without waiting. On
 * every flush interval the worker moves up to the batch size of queued items into one reused list
 * and hands that list to the publisher. DisposeAsync stops the timer and completes the writer. The
 * worker then drains what is left, batch by batch, before the awaited task finishes.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.CallTelemetry;

public class BufferedCallTelemetrySink : ICallTelemetrySink, IAsyncDisposable
{
    private readonly ICallTelemetryPublisher _publisher;
    private readonly ILogger<BufferedCallTelemetrySink> _logger;
    private readonly int _maxBatchSize;
    private readonly TimeSpan _flushInterval;
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    private readonly Channel<CallTelemetry> _queue;
    private readonly Task _worker;

    public BufferedCallTelemetrySink(
        ICallTelemetryPublisher publisher,
        ILogger<BufferedCallTelemetrySink> logger,
        int maxQueueSize = 1000,
        int maxBatchSize = 100,
        TimeSpan? flushInterval = null)
    {
        _publisher = publisher;
        _logger = logger;
        _maxBatchSize = maxBatchSize;
        _flushInterval = flushInterval ?? TimeSpan.FromSeconds(5);

        // When the queue already holds maxQueueSize items, a new write evicts the oldest queued
        // item instead of blocking Emit. Only the worker reads, which is why SingleReader is set,
        // while any number of callers may write.
        _queue = Channel.CreateBounded<CallTelemetry>(
            new BoundedChannelOptions(maxQueueSize)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });

        _worker = Task.Run(ProcessQueue);
    }

    public void Emit(CallTelemetry telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        if (!_queue.Writer.TryWrite(telemetry))
        {
            _logger.LogWarning("Call telemetry queue is full, will drop oldest data");
        }
    }

    private async Task ProcessQueue()
    {
        var batch = new List<CallTelemetry>();

        using var timer = new PeriodicTimer(_flushInterval);

        try
        {
            // Each tick sends at most one batch. With the defaults, the steady rate is therefore
            // 100 items per 5 seconds, and anything beyond that builds up until the oldest items
            // are dropped.
            while (await timer.WaitForNextTickAsync(_cancellationTokenSource.Token))
            {
                DrainQueue(batch);
                await Flush(batch);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }

        // final flush
        while (true)
        {
            DrainQueue(batch);

            if (batch.Count == 0)
                break;

            await Flush(batch);
        }
    }

    private void DrainQueue(List<CallTelemetry> batch)
    {
        while (batch.Count < _maxBatchSize &&
              _queue.Reader.TryRead(out var item))
        {
            batch.Add(item);
        }
    }

    private async Task Flush(List<CallTelemetry> batch)
    {
        if (batch.Count == 0)
            return;

        try
        {
            await _publisher.Send(batch);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish call telemetry batch.");
        }

        // The batch is cleared even when Send fails, so a failed batch is dropped rather than
        // retried, and the same list instance is refilled for the next flush.
        batch.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        _cancellationTokenSource.Cancel();

        _queue.Writer.TryComplete();

        try
        {
            await _worker;
        }
        finally
        {
            _cancellationTokenSource.Dispose();
        }
    }
}
