/*
 * Pairs a meeting with a DelayedUntil timestamp, both plain settable properties.
 */
using System;
using System.Xml.Serialization;

namespace DorviLia.SMS.Library
{
    public class DelayedMeeting
    {
        public Models.Meeting Meeting { get; set; }
        public DateTime DelayedUntil { get; set; }
 
    }
}
