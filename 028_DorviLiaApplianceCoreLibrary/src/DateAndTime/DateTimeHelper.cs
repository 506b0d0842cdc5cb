namespace DorviLia.Appliance.Core.Library.DateAndTime
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Creates a DateTime in UTC from a POSIX timestamp.
        /// </summary>
        /// <param name="millisecondsSinceEpoch"></param>
        /// <returns></returns>
        public static DateTime ParseUnixTimestampMillisecondsToUtc(long millisecondsSinceEpoch)
        {
            // The result has Kind Utc. Example: 86400000 gives one day after the epoch.
            // Out-of-range values throw ArgumentOutOfRangeException.
            return DateTime.UnixEpoch.AddMilliseconds(millisecondsSinceEpoch);
        }
    }
}
