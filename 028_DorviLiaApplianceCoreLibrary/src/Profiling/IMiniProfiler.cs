/*
 * Wraps a StackExchange MiniProfiler; Start and Stop bound a profile, and Step and StepIf return
 * disposables meant for using blocks.
 */
using StackExchange.Profiling;

namespace DorviLia.Appliance.Core.Library.Profiling;

public interface IMiniProfiler
{
    MiniProfiler GetProfiler();
    void Start(string name, TimeSpan? elapsedTime = null);
    void Stop();
    IDisposable Step(string step);
    IDisposable StepIf(string step, decimal minSaveMs);
    void EmptyStep(string step);
    void ClearOldData(int days);
}
