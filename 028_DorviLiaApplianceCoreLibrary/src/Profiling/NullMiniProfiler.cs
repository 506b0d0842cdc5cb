/*
 * A do-nothing IMiniProfiler: it has no profiler, and its Step and StepIf calls return null.
 * Start, EmptyStep and Stop do nothing, and ClearOldData throws NotSupportedException.
 */
namespace DorviLia.Appliance.Core.Library.Profiling
{
    public class NullMiniProfiler : IMiniProfiler
    {
        public StackExchange.Profiling.MiniProfiler GetProfiler()
        {
            return null;
        }

        public void Start(string name, TimeSpan? elapsedTime)
        {
        }

        /// <summary>
        /// A using statement on this null result is harmless, since C# skips Dispose on null.
        /// </summary>
        public IDisposable Step(string step)
        {
            return null;
        }

        public IDisposable StepIf(string step, decimal minSaveMs)
        {
            return null;
        }

        public void EmptyStep(string step)
        {
        }

        public void Stop()
        {
        }

        public void ClearOldData(int days)
        {
            throw new NotSupportedException();
        }
    }
}
