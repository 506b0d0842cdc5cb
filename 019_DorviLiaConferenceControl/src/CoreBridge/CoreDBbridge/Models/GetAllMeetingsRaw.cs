/*
 * Holds one row of the all-meetings query and turns it into a CoreDBMeeting. Columns are copied as
 * they are, and the remaining fields are read from the JSON Content: meeting details from its
 * "meeting" object, and dial-in, PIN and VMR data from the top level.
 */
using System;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models
{
    /// <summary>
    /// One row of the all-meetings query: the columns it selects and the whole legacy content, from
    /// which Deserialise reads the other fields along the same paths as the single-meeting query.
    /// </summary>
    public class GetAllMeetingsRaw
    {
        public string Id { get; set; }
        public string Resources { get; set; }
        public DateTime Starttime { get; set; }
        public DateTime Endtime { get; set; }
        public string Invitees { get; set; }
        public string Content { get; set; }
        public string Postinitinvitees { get; set; }

        /// <summary>
        /// Reads only from the raw parameter, not from the instance it is called on.
        /// </summary>
        public CoreDBMeeting Deserialise(GetAllMeetingsRaw raw)
        {
            // A null or malformed Content makes JObject.Parse throw, so the whole conversion fails
            // for that row.
            JObject content = JObject.Parse(raw.Content);
            // When there is no "meeting" object, the null-conditional reads below give null
            // strings and false flags instead of throwing.
            JToken meeting = content["meeting"];
            // Missing flags become false, a missing ExtendedEndTime becomes default(DateTime), a
            // missing BasicMeetingType becomes the enum value 0, and participants are kept as
            // compact JSON text.
            return new CoreDBMeeting
            {
                Id = raw.Id,
                Starttime = raw.Starttime,
                Endtime = raw.Endtime,
                Resources = raw.Resources,
                Invitees = raw.Invitees,
                Postinitinvitees = raw.Postinitinvitees,
                Subject = (string)meeting?["subject"],
                OrganizerFirstname = (string)meeting?["organizer_firstname"],
                OrganizerLastname = (string)meeting?["organizer_lastname"],
                OrganizerEmail = (string)meeting?["organizer_email"],
                FoundUri = (string)meeting?["FoundURI"],
                IsSkypeMeeting = (bool?)meeting?["IsSkypeMeeting"] ?? false,
                IsTeamsMeeting = (bool?)meeting?["IsTeamsMeeting"] ?? false,
                UriFoundInMeetingInvite = (bool?)meeting?["URIfoundInMeetingInvite"] ?? false,
                DialinURI = (string)content["VMRURI"],
                VMRName = (string)content["VMRName"],
                DialinExtention = (string)content["NumericVMRURI"],
                Hostpin = (string)content["HostPin"],
                Guestpin = (string)content["GuestPin"],
                IsPreProvisionedVMR = (bool?)content["IsPreProvisionedVMR"] ?? false,
                participantData = content["participants"]?.ToString(Formatting.None),
                ExtendedEndTime = (DateTime?)content["ExtendedEndTime"] ?? default,
                BasicMeetingType = (BasicmeetingtypeEnum)((int?)content["BasicMeetingType"] ?? 0)
            };
        }
    }
}
