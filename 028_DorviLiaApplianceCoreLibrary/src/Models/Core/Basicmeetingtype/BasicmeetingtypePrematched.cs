using System;

namespace DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype
{
    public class BasicmeetingtypePrematched
    {
        /// <summary>
        /// Backing field, so the setter can normalise SIP addresses before they are stored.
        /// </summary>
        private string _Video_URI_finished;
        

        /// <summary>
        /// 'Static constructor', for use when we have deemed the matched mailitem to be an OnlyMeetingtype items, and
        /// the next matcher after 'Basicmeetingtype' does not need to do anything with it, for instance
        /// the mail/meetingItems can simply be discarded. <br />
        /// Remember to tag the matching rule through PostProcessRule (SkyRule), if we know something about the actual
        /// origin of the meeting/email (not only that it is a Meetingtype).
        /// </summary>
        /// <param name="ruleUniqueid"></param>
        /// <returns></returns>
        public static BasicmeetingtypePrematched CreatePrematchForOnlyMeetingtype(string ruleUniqueid, string prematchedBy)
        {
            // The flag has a private setter, so this factory is the only way to create a prematch
            // marked as having no properties on purpose.
            return new BasicmeetingtypePrematched(ruleUniqueid) { PrematcheBy = prematchedBy, IsMadeOnPurposeWithoutAnyPrematchedProperties = true };
        }

        public BasicmeetingtypePrematched(string ruleUniqueid)
        {
            this.RuleUniqueId = ruleUniqueid;
        }

        public void SetRuleid(string ruleUniqueid)
        {
            this.RuleUniqueId = ruleUniqueid;
        }

        public string PrematcheBy { get; set; }
        /// <summary>
        /// Private setter; it changes only through the constructor or SetRuleid.
        /// </summary>
        public string RuleUniqueId { get; private set; }

        /// <summary>
        /// Final result of be a complete meeting URL, that is somehow still cleaned to pass most URL-rules.
        /// </summary>
        public string Video_URL_finished { get; set; }

        /// <summary>
        /// Final result of be a complete SIP-address that we can use to put into VideoURI-field in emails/crm.
        /// </summary>
        public string Video_URI_finished
        {
            get { return _Video_URI_finished; }
            set
            {
                if (value != null && value.StartsWith("sip:"))
                {
                    // A bare "sip:" holds no address, so it is stored as null rather than as an
                    // empty string.
                    if (value.Equals("sip:"))
                    {
                        _Video_URI_finished = null;
                        return;
                    }

                    _Video_URI_finished = value.Substring(4);
                }
                else
                {
                    _Video_URI_finished = value;
                }
            }
        }
        
        /// <summary>
        /// The meetingID that the Basicmeetingtype is now, if we found one.
        /// </summary>
        public string Video_Id_finished { get; set; }

        /// <summary>
        /// The password/passcode the Basicmeetingtype is now, if we found one.
        /// </summary>
        public string Video_Password_finished { get; set; }
        
        /// <summary>
        /// This Prematched object is most typically created when we have missing properties. <br />
        /// But in those cases when we needed to create a prematch-object for a rule, but we did not need any missing properties (typically use of Basicmeetingtype=OnlyMeetingtype-rule),
        /// then we want the magic string in the meetingitem-xpertyvalues.
        /// </summary>
        public bool IsMadeOnPurposeWithoutAnyPrematchedProperties { get; private set; }
    }
}
