/*
 * Wraps an unbounded BlockingCollection of meetings so producers add and a consumer waits for
 * work, keeping the ProvisioningQueueSize gauge in step.
 */
using System.Collections.Concurrent;

namespace DorviLia.JoinById;

public class ProvisioningQueue : IDisposable
{
    private BlockingCollection<MeetingToProvision> _queue = new BlockingCollection<MeetingToProvision>();

    public int Count => _queue.Count;

    public void Enqueue(MeetingToProvision meetingToProvision)
    {
        _queue.Add(meetingToProvision);
        Metrics.ProvisioningQueueSize.Add(1);
    }

    public MeetingToProvision BlockingDequeue(CancellationToken cancellationToken)
    {
        // Blocks until an item arrives; on cancellation Take throws, so the gauge is not
        // decremented.
        var item = _queue.Take(cancellationToken);
        Metrics.ProvisioningQueueSize.Add(-1);
        return item;
    }

    public void Dispose()
    {
        _queue.Dispose();
    }
}
