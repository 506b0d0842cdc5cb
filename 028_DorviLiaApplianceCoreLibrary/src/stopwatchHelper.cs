/*
 * Times delegates with Stopwatch timestamps and returns the mean duration over a number of rounds
 * as a TimeSpan. Each public method checks rounds, sums the raw timestamp differences from a
 * private measuring helper, divides by rounds, and converts only once at the end, so rounding
 * applies only to the average.
 */
using System;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library;

public static class StopWatchHelper
{
    public static async Task<TimeSpan> MeasureMultipleCallsCancellableAsync(
        Func<CancellationToken, Task> action,
        int rounds = 1,
        CancellationToken ct = default)
    {
        // Rounds must be at least 1, since the average below divides by it.
        if (rounds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rounds));
        }

        long total = 0;

        for (int i = 0; i < rounds; i++)
        {
            // Rounds run one after another, each awaited with the same token; any exception thrown
            // by the action ends the measurement.
            total += await MeasureStopwatchTicksAsync(action, ct);
        }

        // Integer division truncates: a total of 7 ticks over 2 rounds gives 3.
        return ConvertStopWatchTicksToTimeSpan(total / rounds);
    }


    public static TimeSpan MeasureMultipleCalls(
        Action action,
        int rounds = 1)
    {
        if (rounds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rounds));
        }

        long total = 0;
        for (int i = 0; i < rounds; i++)
        {
            total += MeasureStopwatchTicks(action);
        }

        return ConvertStopWatchTicksToTimeSpan(total / rounds);
    }
    public static TimeSpan MeasureMultipleCalls<T>(
        Func<T> func,
        int rounds = 1)
    {
        if (rounds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rounds));
        }

        long total = 0;
        for (int i = 0; i < rounds; i++)
        {
            total += MeasureStopwatchTicks(func);
        }

        return ConvertStopWatchTicksToTimeSpan(total / rounds);
    }

    private static async Task<long> MeasureStopwatchTicksAsync(
        Func<CancellationToken, Task> action,
        CancellationToken ct = default)
    {
        var start = Stopwatch.GetTimestamp();
        await action(ct);
        return Stopwatch.GetTimestamp() - start;
    }
    private static long MeasureStopwatchTicks(Action action)
    {
        var start = Stopwatch.GetTimestamp();
        action();
        return Stopwatch.GetTimestamp() - start;
    }
    private static long MeasureStopwatchTicks<T>(Func<T> func)
    {
        var start = Stopwatch.GetTimestamp();
        // The function's result is discarded; only its duration counts.
        func();
        return Stopwatch.GetTimestamp() - start;
    }

    /// <summary>
    /// Example with a frequency of 1,000,000: 3 stopwatch ticks become (30,000,000 + 500,000) /
    /// 1,000,000 = 30 TimeSpan ticks, that is 3 µs.
    /// </summary>
    private static TimeSpan ConvertStopWatchTicksToTimeSpan(long stopwatchTicks)
    {
        // round to nearest: (stopwatchTicks * 10,000,000 + half) / frequency
        return TimeSpan.FromTicks(
            (stopwatchTicks * TimeSpan.TicksPerSecond + Stopwatch.Frequency / 2)
            / Stopwatch.Frequency);
    }
}
