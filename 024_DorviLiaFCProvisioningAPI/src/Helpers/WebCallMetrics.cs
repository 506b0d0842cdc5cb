/*
 * Collects per-endpoint call counts and timings for web requests. A caller takes a start
 * timestamp, then reports the finished call with its endpoint key. The elapsed time is clamped,
 * logged per call at Trace level, and added under a lock to the current IntervalBucket when
 * Information logging is on. ReportAndReset swaps in a fresh bucket under the same lock, turns the
 * old one into an IntervalSnapshot sorted by endpoint key, and logs it through FormatReport.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System.Globalization;
using System.Text;

namespace DorviLia.FC.ProvisioningAPI.Helpers;

public sealed record WebCallEndpointKey(
    string HttpMethod,
    string Route,
    string Version)
{
    public static readonly WebCallEndpointKey Empty = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Example: GET on 'api/cdr/completed' with version '4.0' gives 'api/cdr/completed_4.0_GET'. If
    /// any part is empty the key is empty, and RecordCompletedCall drops the call.
    /// </summary>
    public string EndpointKey
    {
        get
        {
            if (string.IsNullOrEmpty(HttpMethod) || string.IsNullOrEmpty(Route) || string.IsNullOrEmpty(Version))
            {
                return string.Empty;
            }

            return Route + "_" + Version + "_" + HttpMethod;
        }
    }
}

public sealed record IntervalSnapshot(
    DateTimeOffset StartedUtc,
    DateTimeOffset StoppedUtc,
    long TotalCallCount,
    IReadOnlyList<EndpointCallStats> Endpoints);

public sealed class WebCallMetrics
{
    private readonly ILogger<WebCallMetrics> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards _current. Both each Record and the swap in ReportAndReset go through this lock, so no
    /// call is added to a bucket after it has been snapshotted.
    /// </summary>
    private readonly Lock _lock = new();
    private IntervalBucket _current;

    public WebCallMetrics(ILogger<WebCallMetrics> logger, TimeProvider timeProvider)
    {
        _logger = logger;
        _timeProvider = timeProvider;

        _current = new IntervalBucket(_timeProvider.GetUtcNow());
    }

    /// <summary>
    /// The value is a high-resolution counter reading, not a wall-clock time, and must be passed
    /// back unchanged to RecordCompletedCall.
    /// </summary>
    public long StartTimestamp()
    {
        return _timeProvider.GetTimestamp();
    }

    public void RecordCompletedCall(WebCallEndpointKey endpointKey, long startTimestamp, string tenantId, int statusCode)
    {
        if (string.IsNullOrEmpty(endpointKey.EndpointKey))
        {
            return;
        }

        TimeSpan elapsed = _timeProvider.GetElapsedTime(startTimestamp);

        bool traceEnabled = _logger.IsEnabled(LogLevel.Trace);
        bool aggregateEnabled = _logger.IsEnabled(LogLevel.Information);

        // With both Trace and Information disabled, the call is neither logged nor counted.
        if (!traceEnabled && !aggregateEnabled)
        {
            return;
        }

        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        long elapsedWholeMilliseconds = ToWholeMilliseconds(elapsed);

        if (traceEnabled)
        {
            _logger.JalviviaTrace(
                $"Web call completed: method={endpointKey.HttpMethod} route={endpointKey.Route} version={endpointKey.Version} " +
                $"elapsedMs={elapsedWholeMilliseconds} tenantId={tenantId} statusCode={statusCode}");
        }

        if (!aggregateEnabled)
        {
            return;
        }

        // Only the bucket update is locked; the trace log above runs outside it.
        lock (_lock)
        {
            _current.Record(endpointKey, elapsedWholeMilliseconds);
        }
    }

    public IntervalSnapshot ReportAndReset()
    {
        IntervalSnapshot snapshot;

        lock (_lock)
        {
            // One instant both ends the old interval and starts the new one, so the old snapshot's
            // StoppedUtc equals the next bucket's StartedUtc and intervals leave no gap.
            DateTimeOffset nowUtc = _timeProvider.GetUtcNow();

            IntervalBucket newBucket = new(nowUtc);
            IntervalBucket oldBucket = _current;

            _current = newBucket;

            snapshot = oldBucket.CreateSnapshot(nowUtc);
        }

        // Formatting and logging happen after the lock is released, so they never hold up calls
        // being recorded.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.JalviviaInformation(FormatReport(snapshot));
        }

        return snapshot;
    }



    /// <summary>
    /// Builds one header line plus one line per endpoint. Example: calls of 10, 20 and 31 ms print
    /// calls=3 avgMs=20.3 maxMs=31 minMs=10. Timestamps use the round-trip 'O' format with the
    /// invariant culture, so output doesn't vary by locale.
    /// </summary>
    public static string FormatReport(IntervalSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The capacity is an estimate: 256 characters for the header plus 96 per endpoint line.
        StringBuilder stringBuilder = new(256 + (snapshot.Endpoints.Count * 96));

        stringBuilder
            .Append("Web call metrics: ")
            .Append("startUtc=").Append(snapshot.StartedUtc.ToString("O", CultureInfo.InvariantCulture)).Append(' ')
            .Append("stopUtc=").Append(snapshot.StoppedUtc.ToString("O", CultureInfo.InvariantCulture)).Append(' ')
            .Append("totalCalls=").Append(snapshot.TotalCallCount)
            .AppendLine();

        if (snapshot.Endpoints.Count == 0)
        {
            stringBuilder.Append("  no calls");
            return stringBuilder.ToString();
        }

        foreach (EndpointCallStats endpoint in snapshot.Endpoints)
        {
            stringBuilder
                .Append("  ")
                .Append("method=").Append(endpoint.HttpMethod).Append(' ')
                .Append("route=").Append(endpoint.Route).Append(' ')
                .Append("version=").Append(endpoint.Version).Append(' ')
                .Append("calls=").Append(endpoint.CallCount).Append(' ')
                .Append("avgMs=").Append(endpoint.AverageMilliseconds.ToString("F1", CultureInfo.InvariantCulture)).Append(' ')
                .Append("maxMs=").Append(endpoint.MaxMilliseconds).Append(' ')
                .Append("minMs=").Append(endpoint.MinMilliseconds)
                .AppendLine();
        }

        // TrimEnd removes the line break left by the final AppendLine.
        return stringBuilder.ToString().TrimEnd();
    }

    private sealed class IntervalBucket
    {
        private readonly Dictionary<string, EndpointStatsAccumulator> _endpoints;

        public IntervalBucket(DateTimeOffset startedUtc)
        {
            StartedUtc = startedUtc;
            // Case-insensitive keys merge endpoints that differ only in letter case into one
            // accumulator. That accumulator keeps the method, route and version of the first call
            // seen.
            _endpoints = new Dictionary<string, EndpointStatsAccumulator>(StringComparer.OrdinalIgnoreCase);
        }

        public DateTimeOffset StartedUtc { get; }

        public void Record(WebCallEndpointKey endpointKey, long elapsedMilliseconds)
        {
            if (!_endpoints.TryGetValue(endpointKey.EndpointKey, out EndpointStatsAccumulator? accumulator))
            {
                accumulator = new EndpointStatsAccumulator(
                    endpointKey.HttpMethod,
                    endpointKey.Route,
                    endpointKey.Version);

                _endpoints.Add(endpointKey.EndpointKey, accumulator);
            }

            accumulator.Add(elapsedMilliseconds);
        }

        public IntervalSnapshot CreateSnapshot(DateTimeOffset stoppedUtc)
        {
            List<EndpointCallStats> endpoints = new(_endpoints.Count);
            long totalCallCount = 0;

            foreach (KeyValuePair<string, EndpointStatsAccumulator> pair in _endpoints)
            {
                // An accumulator with no calls returns null and is skipped, adding nothing to the
                // list or the total.
                EndpointCallStats? stats = pair.Value.CreateSnapshot(pair.Key);

                if (stats is null)
                {
                    continue;
                }

                endpoints.Add(stats);
                totalCallCount += stats.CallCount;
            }

            // The ordinal sort gives a culture-independent order for the report and for telemetry.
            endpoints.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.EndpointKey, right.EndpointKey));

            return new IntervalSnapshot(
                StartedUtc,
                stoppedUtc,
                totalCallCount,
                endpoints);
        }
    }

    private sealed class EndpointStatsAccumulator
    {
        private readonly string _httpMethod;
        private readonly string _route;
        private readonly string _version;

        private long _count;
        private long _totalMilliseconds;
        private long _maxMilliseconds;
        /// <summary>
        /// Starting at long.MaxValue makes the first recorded value become the minimum.
        /// CreateSnapshot maps an untouched value back to 0.
        /// </summary>
        private long _minMilliseconds = long.MaxValue;

        public EndpointStatsAccumulator(string httpMethod, string route, string version)
        {
            _httpMethod = httpMethod;
            _route = route;
            _version = version;
        }

        public void Add(long elapsedMilliseconds)
        {
            if (elapsedMilliseconds < 0)
            {
                elapsedMilliseconds = 0;
            }

            _count++;
            // The total is kept in whole milliseconds; the average is computed only when a
            // snapshot is taken.
            _totalMilliseconds += elapsedMilliseconds;

            if (elapsedMilliseconds > _maxMilliseconds)
            {
                _maxMilliseconds = elapsedMilliseconds;
            }

            if (elapsedMilliseconds < _minMilliseconds)
            {
                _minMilliseconds = elapsedMilliseconds;
            }
        }

        public EndpointCallStats? CreateSnapshot(string endpointKey)
        {
            long count = _count;

            if (count <= 0)
            {
                return null;
            }

            long minimum = _minMilliseconds;

            if (minimum == long.MaxValue)
            {
                minimum = 0;
            }

            return new EndpointCallStats(
                endpointKey,
                _httpMethod,
                _route,
                _version,
                count,
                _totalMilliseconds / (double)count,
                _maxMilliseconds,
                minimum);
        }
    }

    /// <summary>
    /// Truncates toward zero: 1.9 ms (19,000 ticks) becomes 1, and anything under 1 ms becomes 0.
    /// </summary>
    private static long ToWholeMilliseconds(TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero)
        {
            return 0;
        }

        return elapsed.Ticks / TimeSpan.TicksPerMillisecond;
    }
}
