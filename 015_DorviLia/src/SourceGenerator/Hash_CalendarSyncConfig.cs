/*
 * Captures the two calendar sync day counts from a config object as an immutable value; a null
 * object yields zero for both.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_CalendarSyncConfig
    {
        public readonly int WindowSizeDays;
        public readonly int RefreshIntervalDays;

        public Hash_CalendarSyncConfig(CalendarSyncConfig obj)
        {
            WindowSizeDays = default;
            RefreshIntervalDays = default;
            if (obj == null)
                return;

            WindowSizeDays = obj.WindowSizeDays;
            RefreshIntervalDays = obj.RefreshIntervalDays;
        }
    }
}
