/*
 * Collects usage metrics in memory under string keys until a reader drains them. Each key holds
 * one typed record (counter, integer, boolean, string or timestamp), and every update and the
 * drain run under one lock. Updates check the stored record's type first, so a key first used as a
 * counter cannot later be written as a boolean. Drain hands back all records and empties the
 * store, so each value is reported once per cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DorviLia.Appliance.Core.Library.UsageReport {
    public class UsageTracker {
        public UsageTracker() {
        }

        private readonly Lock _lock = new();
        private readonly Dictionary<string, UsageTrackerValue> _values = [];

        public abstract record UsageTrackerValue(string Key);

        public record UsageTracker24hCounter(string Key, int Value) : UsageTrackerValue(Key);

        public record UsageTrackerInteger(string Key, int Value) : UsageTrackerValue(Key);

        public record UsageTrackerBoolean(string Key, bool Value) : UsageTrackerValue(Key);

        public record UsageTrackerString(string Key, string Value) : UsageTrackerValue(Key);

        public record UsageTrackerTimestamp(string Key, DateTime Timestamp) : UsageTrackerValue(Key);

        public void UpdateCounterAndTimestamp(string key) {
            UpdateCounter(key);
            // For key "export" this bumps "export" and stamps "export.lastused"; the two steps
            // lock separately, so a drain can fall between them.
            UpdateLastUsedTimestamp(key + ".lastused");
        }

        public void UpdateCounter(string key, int value = 1) {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            using (_lock.EnterScope()) {
                var existing = GetValue<UsageTracker24hCounter>(key);
                if (existing is not null) {
                    // Records are immutable, so the sum goes into a new record: a stored 4 plus
                    // value 1 becomes 5. The count only resets when Drain clears the store.
                    _values[key] = existing with { Value = existing.Value + value };
                } else {
                    _values[key] = new UsageTracker24hCounter(key, value);
                }
            }
        }

        public void UpdateIntValue(string key, int value) {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            using (_lock.EnterScope()) {
                // The result is discarded; the call only throws if the key holds another record
                // type, then the value is overwritten.
                _ = GetValue<UsageTrackerInteger>(key);
                _values[key] = new UsageTrackerInteger(key, value);
            }
        }

        public void UpdateBoolValue(string key, bool value) {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            using (_lock.EnterScope()) {
                _ = GetValue<UsageTrackerBoolean>(key);
                _values[key] = new UsageTrackerBoolean(key, value);
            }
        }

        public void UpdateLastUsedTimestamp(string key) {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            using (_lock.EnterScope()) {
                _ = GetValue<UsageTrackerTimestamp>(key);
                _values[key] = new UsageTrackerTimestamp(key, DateTime.UtcNow);
            }
        }

        public List<UsageTrackerValue> Drain() {
            using (_lock.EnterScope()) {
                // Copied to a list before Clear so the returned records outlive the reset.
                var result = _values.Values.ToList();
                _values.Clear();
                return result;
            }
        }

        private T? GetValue<T>(string key) where T : UsageTrackerValue {
            if (!_values.TryGetValue(key, out var value)) {
                return null;
            }

            // A key already tracked as another record type fails loudly instead of being replaced,
            // keeping one type per key until drained.
            if (value is not T typedValue) {
                throw new InvalidOperationException($"Usage key '{key}' is already tracked as {value.GetType().Name}, not {typeof(T).Name}.");
            }

            return typedValue;
        }
    }
}
