namespace DorviLia.Appliance.Core.Library.DateAndTime
{
    public static class DatetimeStringHelper
    {
        /// <summary>
        /// Makes a short string describing the time in the future
        /// Removes the parts that doesn't make sense/ are not relevant when timespan is less than x.
        /// </summary>
        /// <param name="pointInTime"></param>
        /// <param name="dropNotRelevantParts">If true, removes parts that are not relevant for short timespans</param>
        /// <returns></returns>
        public static string TimetoCompact(DateTime pointInTime, bool dropNotRelevantParts = true)
        {
            // A point in the past gives a negative span. With parts dropped, that shows only a
            // negative millisecond part.
            var timespan = pointInTime - DateTime.UtcNow;
            return TimespantoCompact(timespan, dropNotRelevantParts);
        }

        /// <summary>
        /// Makes a short string describing the time in the past.
        /// Removes the parts that doesn't make sense/ are not relevant when timespan is less than x.
        /// </summary>
        /// <param name="pointInTime"></param>
        /// <param name="dropNotRelevantParts">If true, removes parts that are not relevant for short timespans</param>
        /// <returns></returns>
        public static string TimeagoCompact(DateTime pointInTime, bool dropNotRelevantParts = true)
        {
            var timespan = DateTime.UtcNow - pointInTime;
            return TimespantoCompact(timespan, dropNotRelevantParts);
        }

        public static string TimetoOrAgoCompact(DateTime? pointInTime, bool dropNotRelevantParts = true)
        {
            // A null point gives the literal text "NULL".
            if (pointInTime == null)
            {
                return "NULL";
            }
            // The comparison ignores DateTime.Kind, so the point must already be UTC.
            if (pointInTime < DateTime.UtcNow)
            {
                return TimespantoCompact(DateTime.UtcNow - pointInTime.Value, dropNotRelevantParts);
            }
            return TimespantoCompact(pointInTime.Value - DateTime.UtcNow, dropNotRelevantParts);
        }

        public static string TimetoOrAgoCompact(this DateTime pointInTime, bool dropNotRelevantParts = true) =>
            TimetoOrAgoCompact((DateTime?)pointInTime, dropNotRelevantParts);

        public static string TimespantoCompact(this TimeSpan timespan, bool dropNotRelevantParts = true)
        {
            // Parts are prepended from smallest to largest. Example: 1500 ms gives "1s, 500ms";
            // without dropping, it gives "0days, 0h, 0m, 1s, 500ms".
            var timeString = $"{timespan.Milliseconds}ms";
            // A negative span never passes the Total checks, so -2.5 s shows as "-500ms".
            if (timespan.TotalSeconds >= 1 || !dropNotRelevantParts)
            {
                timeString = $"{timespan.Seconds}s, " + timeString;
            }
            if (timespan.TotalMinutes >= 1 || !dropNotRelevantParts)
            {
                timeString = $"{timespan.Minutes}m, " + timeString;
            }
            if (timespan.TotalHours >= 1 || !dropNotRelevantParts)
            {
                timeString = $"{timespan.Hours}h, " + timeString;
            }
            if (timespan.TotalDays >= 1 || !dropNotRelevantParts)
            {
                timeString = $"{timespan.Days}days, " + timeString;
            }
            return timeString;
        }

        /// <summary>
        /// Dump for now for all participants, won't make much sense for other timezones
        /// </summary>
        /// <param name="pointInTime"></param>
        /// <returns></returns>
        public static string Formatted_norwegian_onlyTimeIfToday(DateTime pointInTime)
        {
            // "Today" is the UTC day, whatever Kind the point has.
            if (pointInTime.Date == DateTime.UtcNow.Date)
            {
                // Custom formats use the current culture's time separator for ':'.
                return pointInTime.ToString("HH:mm:ss");
            }
            if (pointInTime.Date.Year == DateTime.UtcNow.Date.Year)
            {
                return pointInTime.ToString("dd.MM, HH:mm:ss");
            }
            return pointInTime.ToString("dd.MM.yyyy, HH:mm:ss");
        }
    }
}
