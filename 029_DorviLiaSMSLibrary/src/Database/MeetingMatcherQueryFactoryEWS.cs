/*
 * Builds PostgreSQL WHERE-clause fragments and their Dapper parameter objects for finding stored
 * meetings by fields inside the jsonb content column's meeting object. Each method returns the SQL
 * text together with an anonymous object whose property names match its @ placeholders, so
 * renaming either side breaks parameter binding.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Database
{
    public class MeetingMatcherQueryFactoryEWS : IMeetingMatcherQueryFactory
    {
        /// <summary>
        /// Matches one occurrence of a series by the series id plus its instance index, which is
        /// cast from JSON text to int so the comparison is numeric.
        /// </summary>
        public (string, object) GetOccurrenceQuery(Meeting meeting)
        {
            var param = new
            {
                cleanGlobalObjectId = meeting.cleanGlobalObjectId,
                RecurringInstanceIndex = meeting.RecurringInstanceIndex
            };

            return ("content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId AND (content->'meeting'->>'RecurringInstanceIndex')::int = @RecurringInstanceIndex", param);
        }

        public (string, object) GetOrphanOccurrenceQuery(Meeting meeting)
        {
            // Only the year, month and day of the original start are passed. Any stored occurrence
            // whose original start falls on that calendar date matches, whatever its time of day.
            // RecurringInfo must be non-null here.
            var param = new
            {
                cleanGlobalObjectId = meeting.cleanGlobalObjectId,
                Year = meeting.RecurringInfo.OriginalStart.Year,
                Month = meeting.RecurringInfo.OriginalStart.Month,
                Day = meeting.RecurringInfo.OriginalStart.Day
            };

            return ("content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId AND\r\n                              date_part('YEAR', (content->'meeting'->'RecurringInfo'->>'OriginalStart')::timestamptz)::int = @Year AND\r\n                              date_part('MONTH', (content->'meeting'->'RecurringInfo'->>'OriginalStart')::timestamptz)::int = @Month AND\r\n                              date_part('DAY', (content->'meeting'->'RecurringInfo'->>'OriginalStart')::timestamptz)::int = @Day", param);
        }

        public (string, object) GetSingleMeetingQuery(Meeting meeting)
        {
            var param = new
            {
                cleanGlobalObjectId = meeting.cleanGlobalObjectId
            };

            return ("content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId", param);
        }
    }
}
