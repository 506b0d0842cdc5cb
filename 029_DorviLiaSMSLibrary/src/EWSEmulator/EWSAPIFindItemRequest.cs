/*
 * Holds one find-items query and the results collected for it. The constructor stores the query
 * and starts an empty result list, which callers fill with _ResponseItem entries. Each item reuses
 * the get-item response shape, so its Hash and ToString apply to found items too.
 */
using System.Collections.Generic;

namespace DorviLia.SMS.Library.EWSEmulator
{
    public class EWSAPIFindItemRequest
    {
        public EWSAPIFindItemRequest._Request Request;

        public List<_ResponseItem> Response;

        public EWSAPIFindItemRequest(EWSAPIFindItemRequest._Request newrequest)
        {
            this.Request = newrequest;
            this.Response = new List<EWSAPIFindItemRequest._ResponseItem>();
        }

        public class _Request
        {
            public readonly string PLCMMeetingEmail;
            public readonly string PLCMStartTime;
            public readonly string PLCMEndTime;

            public _Request(string _MeetingEmail, string _StartTime, string _EndTime)
            {
                this.PLCMMeetingEmail = _MeetingEmail;
                this.PLCMStartTime = _StartTime;
                this.PLCMEndTime = _EndTime;
            }
        }

        public class _ResponseItem : EWSAPIGetItemRequest._Response
        {
            public _ResponseItem(string _id, TrioMeetingState meeting_state) : base(_id, meeting_state)
            {

            }

            /// <summary>
            /// The location argument goes into the base slot that stores DialinURI, so a found
            /// item's location is read back through DialinURI.
            /// </summary>
            public _ResponseItem(string _id, string _start, string _end, string _organizer, string _organizeremail, string _subject, string _location, bool _isrecurring) :
                base(_id, _start, _end, _organizer, _organizeremail, _subject, _location, _isrecurring)
            {

            }
        }
    }
}
