/*
 * Builds the Google WHERE fragments and Dapper parameters for locating stored meetings inside the
 * jsonb content column. The occurrence and single-meeting queries are the same as the EWS ones.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Database
{
    public class MeetingMatcherQueryFactoryGoogle : IMeetingMatcherQueryFactory
    {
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
            // An orphaned occurrence is found by its series id plus its exact start time, rather
            // than by instance index. The start time is compared against the starttime value read
            // as text from the stored JSON.
            var param = new
            {
                cleanGlobalObjectId = meeting.cleanGlobalObjectId,
                starttime = meeting.starttime
            };
            
            return ("content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId AND content->'meeting'->>'starttime' = @starttime", param);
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
