/*
 * Buffers log calls made before a host exists and replays them once a built host's services are
 * available. Each Jalvivia method stores the message, the arguments, the caller's member name and
 * the generic type T in a closure and adds it to one process-wide concurrent queue. Each
 * JalviViaBuild overload builds the host and then drains the queue in enqueue order. For every
 * entry it creates a logger for the stored type from the built ILoggerFactory and runs the stored
 * call on that logger. Entries queued after a flush wait for the next JalviViaBuild.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Library.Log.ModernLog
{
    /// <summary>
    /// Process-wide queue for log calls made before any host exists. Entries are replayed in order
    /// only when one of the JalviViaBuild overloads builds the app. A plain Build leaves them queued.
    /// </summary>
    public static class DeferredLogger
    {
        /// <summary>
        /// The stored type becomes the logger category at replay, so each deferred entry is
        /// attributed to the T given by its caller.
        /// </summary>
        private static readonly ConcurrentQueue<(Type Type, Action<ILogger> Action)> _pendingLogs = [];

        /// <summary>
        /// When methodName is omitted, the compiler fills it with the calling member, and it is
        /// captured now, so the replayed entry names the original caller rather than FlushLogs.
        /// </summary>
        public static void JalviviaTrace<T>(
            string message, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaTrace(message, args, methodName);
                }));
        }

        public static void JalviviaDebug<T>(string message, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaDebug(message, args, methodName);
                }));
        }

        public static void JalviviaInformation<T>(
            string message, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaInformation(message, args, methodName);
                }));
        }

        public static void JalviviaWarning<T>(string message, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaWarning(message, args, methodName);
                }));
        }

        /// <summary>
        /// The exception object is held by the closure until the flush; the message is optional
        /// here, unlike in the plain overload.
        /// </summary>
        public static void JalviviaWarning<T>(Exception exception, string? message = null, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaWarning(exception, message, args, methodName);
                }));
        }

        public static void JalviviaError<T>(string message, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaError(message, args, methodName);
                }));
        }

        public static void JalviviaError<T>(Exception exception, string? message = null, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaError(exception, message, args, methodName);
                }));
        }

        public static void JalviviaCritical<T>(Exception exception, string? message = null, object[]? args = null,
            [CallerMemberName] string? methodName = null)
        {
            _pendingLogs.Enqueue(
                (typeof(T), logger =>
                {
                    logger.JalviviaCritical(exception, message, args, methodName);
                }));
        }

        // Extension for WebApplicationBuilder
        public static WebApplication JalviViaBuild(this WebApplicationBuilder builder)
        {
            // Flushing only after Build means the replay goes through the final logging setup,
            // including the formatter and the filters registered on the builder.
            var app = builder.Build();
            FlushLogs(app.Services);
            return app;
        }

        // Extension for IHostBuilder
        public static IHost JalviViaBuild(this IHostBuilder builder)
        {
            var host = builder.Build();
            FlushLogs(host.Services);
            return host;
        }

        // HostApplicationBuilder support
        public static IHost JalviViaBuild(this HostApplicationBuilder builder)
        {
            var host = builder.Build();
            FlushLogs(host.Services);
            return host;
        }

        private static void FlushLogs(IServiceProvider services)
        {
            // TryDequeue removes each entry before it runs, so a later flush, even one for another
            // host, does not replay it.
            while (_pendingLogs.TryDequeue(out var logEntry))
            {
                var (type, action) = logEntry;
                // The factory is resolved for every entry. If it is missing or a stored call
                // throws, the exception leaves FlushLogs, that entry is already dequeued, and the
                // remaining entries stay queued.
                var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(type);
                action(logger);
            }
        }
    }
}
