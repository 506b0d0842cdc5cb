/*
 * IMeetingProfilers that does nothing: no profiler ever exists and no call records anything.
 */
using System;

namespace DorviLia.SMS.Library.Profiling
{
    public class NullMeetingProfilers : IMeetingProfilers
    {
        public void EmptyStep(string meetingId, string step)
        {
            // NOP
        }

        public bool ProfilerExists(string meetingId)
        {
            // Because this is false, the interface's EmptyStepIfExists never reaches EmptyStep.
            return false;
        }

        public void Start(string meetingId, TimeSpan? elapsedTime = null)
        {
            // NOP
        }

        public IDisposable Step(string meetingId, string step)
        {
            // Returns null; a using block over a null value skips disposal, so callers can still
            // wrap Step in using.
            return null;
        }

        public void Stop(string meetingId)
        {
            // NOP
        }
    }
}
