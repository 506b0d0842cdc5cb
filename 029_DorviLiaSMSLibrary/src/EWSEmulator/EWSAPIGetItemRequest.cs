/*
 * Pairs a single item-ID query with its response. A response carries either only a meeting state
 * or the full meeting details. Hash turns the details text from ToString into a fixed-length
 * fingerprint, so two responses can be compared by their hashes.
 */
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.SMS.Library.EWSEmulator
{
    public class EWSAPIGetItemRequest
    {
        public EWSAPIGetItemRequest._Request Request;
        public EWSAPIGetItemRequest._Response Response;

        public EWSAPIGetItemRequest(EWSAPIGetItemRequest._Request newrequest)
        {
            this.Request = newrequest;
        }

        public class _Request
        {
            public string ID { get; private set; }

            public _Request(string id)
            {
                this.ID = id;
            }
        }

        public class _Response
        {
            /// <summary>
            /// Sets only ID and MeetingState, so every detail field stays null and IsRecurring
            /// stays false.
            /// </summary>
            public _Response(string _id, TrioMeetingState _MeetingState)
            {
                ID = _id;
                MeetingState = _MeetingState;
            }

            /// <summary>
            /// MeetingState keeps its default here, because its setter is private and only the
            /// other constructor assigns it.
            /// </summary>
            public _Response(string _id, string _start, string _end, string _organizer, string _organizeremail, string _subject, string _dialinuri, bool _isrecurring)
            {
                ID = _id;
                Start = _start;
                End = _end;
                Organizer = _organizer;
                OrganizerEmail = _organizeremail;
                Subject = _subject;
                DialinURI = _dialinuri;
                IsRecurring = _isrecurring;
            }

            public string ID { get; set; }
            public string Start { get; set; }
            public string End { get; set; }
            public string Organizer { get; set; }
            public string OrganizerEmail { get; set; }
            public string Subject { get; set; }
            public string DialinURI { get; set; }
            public bool IsRecurring { get; set; }
            public TrioMeetingState MeetingState { get; private set; }

            /// <summary>
            /// SHA-384 yields 48 bytes, each written as two uppercase hex digits, so the result is
            /// always 96 characters. ASCII encoding turns non-ASCII characters into '?' before
            /// hashing. IsRecurring and MeetingState are not in the hashed text, so changing them
            /// leaves the hash unchanged.
            /// </summary>
            public string Hash()
            {
                using (SHA384 sha = SHA384.Create())
                {
                    byte[] sourceValue = Encoding.ASCII.GetBytes(ToString());
                    byte[] hashedValue = sha.ComputeHash(sourceValue);

                    StringBuilder returnvalue = new StringBuilder();
                    for (int i = 0; i < hashedValue.Length; i++)
                    {
                        returnvalue.Append(hashedValue[i].ToString("X2"));
                    }
                    return returnvalue.ToString();
                }
            }

            /// <summary>
            /// A null field adds nothing to the concatenation, so a null and an empty value give
            /// the same text.
            /// </summary>
            public override string ToString()
            {
                return ID + "\n"
                    + Start + "\t"
                    + End + "\t"
                    + Organizer + "\t\t"
                    + OrganizerEmail + "\t\t"
                    + Subject + "\t"
                    + DialinURI;
            }
        }
    }
}
