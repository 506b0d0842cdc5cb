/*
 * Builds the Graph WHERE fragments and Dapper parameters for matching stored meetings in the jsonb
 * content column. Here an occurrence is identified by its series id together with its iCalUid.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Database
{
    public class MeetingMatcherQueryFactoryGraph : IMeetingMatcherQueryFactory
    {
        public (string, object) GetOccurrenceQuery(Meeting meeting)
        {
            var param = new
            {
                cleanGlobalObjectId = meeting.cleanGlobalObjectId,
                iCalUid = meeting.iCalUid
            };
            
            return ("content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId AND content->'meeting'->>'iCalUid' = @iCalUid", param);
        }

        public (string, object) GetOrphanOccurrenceQuery(Meeting meeting)
        {
            // Orphan occurrences use the same series-id plus iCalUid match as regular occurrences.
            return GetOccurrenceQuery(meeting);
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
