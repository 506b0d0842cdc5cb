/*
 * Contract for profiling keyed by meeting id. EmptyStepIfExists is a default method that calls
 * EmptyStep only when ProfilerExists is true, so meetings without a profiler are skipped.
 */
using System;

namespace DorviLia.SMS.Library.Profiling
{
    public interface IMeetingProfilers
    {
        void EmptyStepIfExists(string meetingId, string step)
        {
            if (ProfilerExists(meetingId))
            {
                EmptyStep(meetingId, step);
            }
        }

        void EmptyStep(string meetingId, string step);

        bool ProfilerExists(string meetingId);
        
        void Start(string meetingId, TimeSpan? elapsedTime = null);

        IDisposable Step(string meetingId, string step);

        void Stop(string meetingId);
    }
}
