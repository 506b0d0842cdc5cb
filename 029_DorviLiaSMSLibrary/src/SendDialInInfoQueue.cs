/*
 * Thread-safe first-in, first-out queue of scheduled meeting ids; Dequeue returns null instead of
 * blocking or throwing when the queue is empty.
 */
using System.Collections.Concurrent;

namespace DorviLia.SMS.Library
{
    public class SendDialInInfoQueue
    {
        private ConcurrentQueue<string> queue = new ConcurrentQueue<string>();

        public void Enqueue(string scheduledMeetingId)
        {
            queue.Enqueue(scheduledMeetingId);
        }

        public string Dequeue()
        {
            queue.TryDequeue(out string scheduledMeetingId);
            return scheduledMeetingId;
        }
    }
}
