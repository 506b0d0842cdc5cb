/*
 * Serialises work per Webex device: each device id gets one single-slot semaphore, created on
 * first use and kept for later calls. Acquire blocks until that slot is free and returns a handle
 * whose Dispose frees it again.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace DorviLia.SMS.Library
{
    public sealed class WebexDeviceLocks
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        public IDisposable Acquire(string webexDeviceId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(webexDeviceId))
            {
                // No device id means no lock, and callers get null. A C# using statement accepts a
                // null resource.
                return null;
            }

            var deviceLock = _locks.GetOrAdd(webexDeviceId, _ => new SemaphoreSlim(1, 1));
            // Blocks until the semaphore is free; a cancelled token throws
            // OperationCanceledException instead of returning a handle.
            deviceLock.Wait(cancellationToken);
            return new Releaser(deviceLock);
        }

        private sealed class Releaser : IDisposable
        {
            private readonly SemaphoreSlim _deviceLock;
            private int _released;

            public Releaser(SemaphoreSlim deviceLock)
            {
                _deviceLock = deviceLock;
            }

            public void Dispose()
            {
                // The Exchange makes repeated Dispose calls release the semaphore only once, so a
                // double dispose cannot free a slot held by someone else.
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    _deviceLock.Release();
                }
            }
        }
    }
}
