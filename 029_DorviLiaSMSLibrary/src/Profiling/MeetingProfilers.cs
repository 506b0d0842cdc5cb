/*
 * Keeps one mini-profiler per meeting in an IMemoryCache under "mp_" plus the meeting id. Each
 * profiler is resolved on first use from a new service scope. Start, Step and EmptyStep go through
 * GetProfiler and so create a missing profiler, while Stop acts only on an existing entry. Entries
 * expire 30 minutes after their last Set, and the eviction callback stops expired profilers.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using DorviLia.Appliance.Core.Library.Profiling;
using System;
using System.Collections.Concurrent;

namespace DorviLia.SMS.Library.Profiling
{
    public class MeetingProfilers : IMeetingProfilers
    {
        /// <summary>
        /// Shared by every entry, including the NullMiniProfiler set in Stop, so each Set starts a
        /// fresh 30-minute absolute lifetime.
        /// </summary>
        private readonly MemoryCacheEntryOptions _cacheEntryOptions = new MemoryCacheEntryOptions()
            .RegisterPostEvictionCallback(EvictionCallback)
            .SetAbsoluteExpiration(TimeSpan.FromMinutes(30));
        private readonly IMemoryCache _memoryCache;
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Maps each cache key to the scope that built its profiler, so Stop can dispose that
        /// scope.
        /// </summary>
        private ConcurrentDictionary<string, IServiceScope> _serviceScopes = new();

        public MeetingProfilers(IMemoryCache memoryCache, IServiceProvider serviceProvider, ApplicationSettings applicationSettings)
        {
            _memoryCache = memoryCache;
            _serviceProvider = serviceProvider;
        }

        private static void EvictionCallback(object key, object value, EvictionReason reason, object state)
        {
            // Only stop profilers that expired.
            if (reason == EvictionReason.Expired)
            {
                ((IMiniProfiler)value).Stop();
            }
        }

        public bool ProfilerExists(string meetingId)
        {
            var meetingProfilerCacheKey = $"mp_{meetingId}";
            // Any cached value counts, so after Stop this still returns true while the
            // NullMiniProfiler entry remains.
            return _memoryCache.TryGetValue(meetingProfilerCacheKey, out var _);
        }

        private IMiniProfiler GetProfiler(string meetingId)
        {
            var meetingProfilerCacheKey = $"mp_{meetingId}";
            if (!_memoryCache.TryGetValue<IMiniProfiler>(meetingProfilerCacheKey, out var meetingProfiler))
            {
                var serviceScope = _serviceProvider.CreateScope();
                _serviceScopes.TryAdd(meetingProfilerCacheKey, serviceScope);

                meetingProfiler = serviceScope.ServiceProvider.GetRequiredService<IMiniProfiler>();
                _memoryCache.Set(meetingProfilerCacheKey, meetingProfiler, _cacheEntryOptions);
            }

            return meetingProfiler;
        }

        public void Start(string meetingId, TimeSpan? elapsedTime = null)
        {
            // Starts under the fixed name "Meeting Tracker" and passes elapsedTime through
            // unchanged.
            GetProfiler(meetingId).Start("Meeting Tracker", elapsedTime);
        }

        public IDisposable Step(string meetingId, string step)
        {
            return GetProfiler(meetingId).Step(step);
        }

        public void EmptyStep(string meetingId, string step)
        {
            GetProfiler(meetingId).EmptyStep(step);
        }

        public void Stop(string meetingId)
        {
            // This guard keeps Stop from creating a profiler only to stop it.
            if (!ProfilerExists(meetingId)) { return; }

            GetProfiler(meetingId).Stop();

            // Dispose the profiler's scope and cache a NullMiniProfiler so the meeting is not profiled again
            var meetingProfilerCacheKey = $"mp_{meetingId}";
            _serviceScopes.TryRemove(meetingProfilerCacheKey, out var serviceScope);
            serviceScope?.Dispose();

            // Replacing the entry evicts the old profiler with reason Replaced. EvictionCallback
            // ignores that reason, so the old profiler is not stopped a second time.
            _memoryCache.Set(meetingProfilerCacheKey, new NullMiniProfiler(), _cacheEntryOptions);
        }
    }
}
