/*
 * Describes a virtual meeting room with plain settable properties whose lower-case, underscore
 * names are kept exactly as written, plus a nested Alias type holding one alias string.
 */
using System.Collections.Generic;

namespace DorviLia.SMS.Library
{
    public class VMRDefinition
    {
        public string name { get; set; }
        public string description { get; set; }
        public List<Alias> aliases { get; set; }
        public bool allow_guests { get; set; }
        public string pin { get; set; }
        public string guest_pin { get; set; }
        public string service_type { get; set; }
        public bool enable_overlay_text { get; set; }

        public string tag { get; set; }
        public string primary_owner_email_address { get; set; }

        /// <summary>
        /// The parameterless constructor leaves every reference property, including aliases, null.
        /// </summary>
        public VMRDefinition()
        {

        }

        /// <summary>
        /// This constructor always allows guests, sets service_type to "conference", maps
        /// participantLabels to enable_overlay_text and starts an empty alias list; tag and the
        /// owner address stay null.
        /// </summary>
        public VMRDefinition(string name, string description, string pin, string guest_pin, bool participantLabels)
        {
            this.name = name;
            this.description = description;
            this.pin = pin;
            this.guest_pin = guest_pin;
            this.allow_guests = true;
            this.service_type = "conference";
            this.enable_overlay_text = participantLabels;

            this.aliases = new List<Alias>();
        }

        public class Alias
        {
            public string alias { get; set; }

            public Alias(string alias)
            {
                this.alias = alias;
            }
        }
    }
}
