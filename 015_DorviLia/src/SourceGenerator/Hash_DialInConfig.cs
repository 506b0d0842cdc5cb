/*
 * Copies the dial-in settings into an immutable value: flags for organizer, internal guests and
 * external guests, each repeated for Skype, static VMR, Webex and Zoom, plus send timing and
 * calendar options. MinutesBeforeStart is the only numeric field and every other field is a bool,
 * so no null coalescing is needed. A null config gives all false and zero.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_DialInConfig
    {
        /// <summary>
        /// The audience flags form a grid of organizer, internal and external recipients against
        /// plain, Skype, static VMR, Webex and Zoom variants, fifteen in all; a new variant needs a
        /// field here and a matching copy in the constructor.
        /// </summary>
        public readonly bool SendAtStartBuffer;
        public readonly bool InternalGuests;
        public readonly bool InternalGuestsSkype;
        public readonly bool InternalGuestsStaticVmr;
        public readonly bool ExternalGuests;
        public readonly bool ExternalGuestsSkype;
        public readonly bool ExternalGuestsStaticVmr;
        public readonly bool Organizer;
        public readonly bool OrganizerSkype;
        public readonly bool OrganizerStaticVmr;
        /// <summary>
        /// MinutesBeforeStart is copied as is, with no range check, so a zero or negative value
        /// passes through unchanged.
        /// </summary>
        public readonly int MinutesBeforeStart;
        public readonly bool UpdateSendersCalendar;
        public readonly bool OrganizerWebex;
        public readonly bool InternalGuestsWebex;
        public readonly bool ExternalGuestsWebex;
        public readonly bool OrganizerZoom;
        public readonly bool InternalGuestsZoom;
        public readonly bool ExternalGuestsZoom;
        public readonly bool InsertConnectInviteTemplate;

        public Hash_DialInConfig(DialInConfig obj)
        {
            // Each field gets its default first because the struct constructor must set all of
            // them before the early return on null.
            SendAtStartBuffer = default;
            InternalGuests = default;
            InternalGuestsSkype = default;
            InternalGuestsStaticVmr = default;
            ExternalGuests = default;
            ExternalGuestsSkype = default;
            ExternalGuestsStaticVmr = default;
            Organizer = default;
            OrganizerSkype = default;
            OrganizerStaticVmr = default;
            MinutesBeforeStart = default;
            UpdateSendersCalendar = default;
            OrganizerWebex = default;
            InternalGuestsWebex = default;
            ExternalGuestsWebex = default;
            OrganizerZoom = default;
            InternalGuestsZoom = default;
            ExternalGuestsZoom = default;
            InsertConnectInviteTemplate = default;
            if (obj == null)
                return;
            
                SendAtStartBuffer = obj.SendAtStartBuffer;
                InternalGuests = obj.InternalGuests;
                InternalGuestsSkype = obj.InternalGuestsSkype;
                InternalGuestsStaticVmr = obj.InternalGuestsStaticVmr;
                ExternalGuests = obj.ExternalGuests;
                ExternalGuestsSkype = obj.ExternalGuestsSkype;
                ExternalGuestsStaticVmr = obj.ExternalGuestsStaticVmr;
                Organizer = obj.Organizer;
                OrganizerSkype = obj.OrganizerSkype;
                OrganizerStaticVmr = obj.OrganizerStaticVmr;
                MinutesBeforeStart = obj.MinutesBeforeStart;
                UpdateSendersCalendar = obj.UpdateSendersCalendar;
                OrganizerWebex = obj.OrganizerWebex;
                InternalGuestsWebex = obj.InternalGuestsWebex;
                ExternalGuestsWebex = obj.ExternalGuestsWebex;
                OrganizerZoom = obj.OrganizerZoom;
                InternalGuestsZoom = obj.InternalGuestsZoom;
                ExternalGuestsZoom = obj.ExternalGuestsZoom;
                InsertConnectInviteTemplate = obj.InsertConnectInviteTemplate;
        }
        
    }
}
