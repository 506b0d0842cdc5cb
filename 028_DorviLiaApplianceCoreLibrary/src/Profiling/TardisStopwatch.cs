using System.Diagnostics;
using StackExchange.Profiling.Helpers;

namespace DorviLia.Appliance.Core.Library.Profiling
{
  /// <summary>
  /// A special version of Stopwatch that will start at given time if >0.
  /// </summary>
  /// <remarks>Used only for EF/StackExchange.Profiling.Data to set starttime in past to align with logged loadqueries</remarks>
  public class TardisStopwatch : IStopwatch
  {
    /// <summary>
    /// Reports a start offset plus the real elapsed time. It exists to back-date profiler timings.
    /// </summary>
    private readonly Stopwatch _stopwatch;
    private readonly long _startAtDurationTicks;

    public static IStopwatch StartNew(TimeSpan startAtDuration)
    {
      return new TardisStopwatch(startAtDuration);
    }

    private TardisStopwatch(TimeSpan startAtDuration)
    {
      // Converts TimeSpan ticks to Stopwatch ticks. With Frequency 1,000,000,000 the factor is
      // 100, so 2 s (20,000,000 ticks) becomes 2,000,000,000.
      _startAtDurationTicks = startAtDuration.Ticks * (Stopwatch.Frequency / TimeSpan.TicksPerSecond);
      _stopwatch = Stopwatch.StartNew();
    }

    public long ElapsedTicks => _startAtDurationTicks + _stopwatch.ElapsedTicks;
    public long Frequency => Stopwatch.Frequency;
    public bool IsRunning => _stopwatch.IsRunning;
    /// <summary>
    /// Stopping freezes only the real part; the offset stays in ElapsedTicks.
    /// </summary>
    public void Stop() => _stopwatch.Stop();
  }
}
