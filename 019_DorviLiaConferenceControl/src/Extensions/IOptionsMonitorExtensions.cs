/*
 * Registers an options-change listener that runs only when the new value differs from the last one
 * seen. Equality is judged by IEquatable, and the comparison starts from the value current at
 * registration.
 */
using Microsoft.Extensions.Options;
using System;

namespace DorviLia.ConferenceControl.Extensions
{
    public static class IOptionsMonitorExtensions
    {
        public static void OnChangeAndDifferent<T>(this IOptionsMonitor<T> monitor, Action<T> listener) where T : IEquatable<T>
        {
            T oldValue = monitor.CurrentValue;
            monitor.OnChange(newValue =>
            {
                if (!newValue.Equals(oldValue))
                {
                    // oldValue is captured by the callback and updated only on a real change, so
                    // identical reloads are ignored.
                    oldValue = newValue;
                    listener(newValue);
                }
            });
        }
    }
}
