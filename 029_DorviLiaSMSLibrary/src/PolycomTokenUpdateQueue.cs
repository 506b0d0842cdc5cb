/*
 * Holds a thread-safe first-in, first-out queue of meeting id and endpoint alias pairs, with the
 * alias stored in the EmailAddress property.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace DorviLia.SMS.Library
{
    public class PolycomTokenUpdateQueue
    {
        public class MeetingParticipant
        {
            public string MeetingId { get; set; } = default!;
            public string EmailAddress { get; set; } = default!;
        }

        ConcurrentQueue<MeetingParticipant> tokenUpdateQueue = new ConcurrentQueue<MeetingParticipant>();

        public void Enqueue(string meetingId, string endpointAlias)
        {
            tokenUpdateQueue.Enqueue(new MeetingParticipant { MeetingId = meetingId, EmailAddress = endpointAlias });
        }

        public MeetingParticipant Dequeue()
        {
            // On an empty queue, TryDequeue leaves the value null, and it is returned as is;
            // checking IsEmpty first can still race with another consumer.
            tokenUpdateQueue.TryDequeue(out var meetingIDToUpdate);
            return meetingIDToUpdate!;
        }

        public bool IsEmpty()
        {
            return tokenUpdateQueue.IsEmpty;
        }
    }
}
