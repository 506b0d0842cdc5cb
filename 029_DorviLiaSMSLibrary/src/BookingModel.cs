/*
 * Maps the XML returned for a booking list onto plain classes for System.Xml.Serialization: a
 * Command root holds one Bookings element, which holds any number of Booking entries plus
 * LastUpdated and ResultInfo. Each leaf element is its own small class whose only property takes
 * the element's text through XmlText, so every value, times included, arrives as a raw string and
 * callers must parse it. Classes with no members are present only to map their element; any text
 * inside them is dropped.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;


namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Leaf wrapper: XmlRoot names the element when this type is serialized on its own, while a
    /// parent's XmlElement attribute sets the name when it is nested.
    /// </summary>
    [XmlRoot(ElementName = "Id")]
    public class Id
    {
        /// <summary>
        /// XmlText binds the element's inner text to this property; a missing element leaves the
        /// parent's property null rather than an Id with empty Text.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Title")]
    public class Title
    {
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// No members, so the serializer creates an instance when the element is present and keeps none
    /// of its text or children.
    /// </summary>
    [XmlRoot(ElementName = "Agenda")]
    public class Agenda
    {
    }

    [XmlRoot(ElementName = "Privacy")]
    public class Privacy
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "FirstName")]
    public class FirstName
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "LastName")]
    public class LastName
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Email")]
    public class Email
    {
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Groups the three name and address leaves; each child element maps to a separate wrapper, so
    /// reading an email takes Organizer.Email.Text.
    /// </summary>
    [XmlRoot(ElementName = "Organizer")]
    public class Organizer
    {
        [XmlElement(ElementName = "FirstName")]
        public FirstName FirstName { get; set; }
        [XmlElement(ElementName = "LastName")]
        public LastName LastName { get; set; }
        [XmlElement(ElementName = "Email")]
        public Email Email { get; set; }
    }

    [XmlRoot(ElementName = "StartTime")]
    public class StartTime
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "StartTimeBuffer")]
    public class StartTimeBuffer
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "EndTime")]
    public class EndTime
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "EndTimeBuffer")]
    public class EndTimeBuffer
    {
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Holds start and end times plus their buffer values as untyped strings; no date or duration
    /// parsing happens here.
    /// </summary>
    [XmlRoot(ElementName = "Time")]
    public class Time
    {
        [XmlElement(ElementName = "StartTime")]
        public StartTime StartTime { get; set; }
        [XmlElement(ElementName = "StartTimeBuffer")]
        public StartTimeBuffer StartTimeBuffer { get; set; }
        [XmlElement(ElementName = "EndTime")]
        public EndTime EndTime { get; set; }
        [XmlElement(ElementName = "EndTimeBuffer")]
        public EndTimeBuffer EndTimeBuffer { get; set; }
    }

    [XmlRoot(ElementName = "MaximumMeetingExtension")]
    public class MaximumMeetingExtension
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "BookingStatus")]
    public class BookingStatus
    {
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Empty like Agenda, so any status message text is discarded during deserialization.
    /// </summary>
    [XmlRoot(ElementName = "BookingStatusMessage")]
    public class BookingStatusMessage
    {
    }

    [XmlRoot(ElementName = "Enabled")]
    public class Enabled
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Url")]
    public class Url
    {
    }

    [XmlRoot(ElementName = "MeetingNumber")]
    public class MeetingNumber
    {
    }

    [XmlRoot(ElementName = "Password")]
    public class Password
    {
    }

    /// <summary>
    /// Only Enabled carries text; Url, MeetingNumber and Password map to empty classes, so only
    /// their presence is recorded.
    /// </summary>
    [XmlRoot(ElementName = "Webex")]
    public class Webex
    {
        [XmlElement(ElementName = "Enabled")]
        public Enabled Enabled { get; set; }
        [XmlElement(ElementName = "Url")]
        public Url Url { get; set; }
        [XmlElement(ElementName = "MeetingNumber")]
        public MeetingNumber MeetingNumber { get; set; }
        [XmlElement(ElementName = "Password")]
        public Password Password { get; set; }
    }

    [XmlRoot(ElementName = "Encryption")]
    public class Encryption
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Role")]
    public class Role
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Recording")]
    public class Recording
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Number")]
    public class Number
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "CallType")]
    public class CallType
    {
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// One dial entry: a number and its call type, both kept as text.
    /// </summary>
    [XmlRoot(ElementName = "Call")]
    public class Call
    {
        [XmlElement(ElementName = "Number")]
        public Number Number { get; set; }
        [XmlElement(ElementName = "CallType")]
        public CallType CallType { get; set; }
    }

    /// <summary>
    /// Maps one Call child, not a list, so this model holds one dial entry per booking.
    /// </summary>
    [XmlRoot(ElementName = "Calls")]
    public class Calls
    {
        [XmlElement(ElementName = "Call")]
        public Call Call { get; set; }
    }

    [XmlRoot(ElementName = "ConnectMode")]
    public class ConnectMode
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "DialInfo")]
    public class DialInfo
    {
        [XmlElement(ElementName = "Calls")]
        public Calls Calls { get; set; }
        [XmlElement(ElementName = "ConnectMode")]
        public ConnectMode ConnectMode { get; set; }
    }

    /// <summary>
    /// One booking entry; each property is null when its element is absent from the input.
    /// </summary>
    [XmlRoot(ElementName = "Booking")]
    public class Booking
    {
        [XmlElement(ElementName = "Id")]
        public Id Id { get; set; }
        [XmlElement(ElementName = "Title")]
        public Title Title { get; set; }
        [XmlElement(ElementName = "Agenda")]
        public Agenda Agenda { get; set; }
        [XmlElement(ElementName = "Privacy")]
        public Privacy Privacy { get; set; }
        [XmlElement(ElementName = "Organizer")]
        public Organizer Organizer { get; set; }
        [XmlElement(ElementName = "Time")]
        public Time Time { get; set; }
        [XmlElement(ElementName = "MaximumMeetingExtension")]
        public MaximumMeetingExtension MaximumMeetingExtension { get; set; }
        [XmlElement(ElementName = "BookingStatus")]
        public BookingStatus BookingStatus { get; set; }
        [XmlElement(ElementName = "BookingStatusMessage")]
        public BookingStatusMessage BookingStatusMessage { get; set; }
        [XmlElement(ElementName = "Webex")]
        public Webex Webex { get; set; }
        [XmlElement(ElementName = "Encryption")]
        public Encryption Encryption { get; set; }
        [XmlElement(ElementName = "Role")]
        public Role Role { get; set; }
        [XmlElement(ElementName = "Recording")]
        public Recording Recording { get; set; }
        [XmlElement(ElementName = "DialInfo")]
        public DialInfo DialInfo { get; set; }
    }

    [XmlRoot(ElementName = "LastUpdated")]
    public class LastUpdated
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "TotalRows")]
    public class TotalRows
    {
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "ResultInfo")]
    public class ResultInfo
    {
        [XmlElement(ElementName = "TotalRows")]
        public TotalRows TotalRows { get; set; }
    }

    [XmlRoot(ElementName = "Bookings")]
    public class Bookings
    {
        /// <summary>
        /// XmlElement on a List maps repeated Booking elements that sit directly under Bookings,
        /// with no extra wrapper element between them.
        /// </summary>
        [XmlElement(ElementName = "Booking")]
        public List<Booking> bookings { get; set; }
        [XmlElement(ElementName = "LastUpdated")]
        public LastUpdated LastUpdated { get; set; }
        [XmlElement(ElementName = "ResultInfo")]
        public ResultInfo ResultInfo { get; set; }
        /// <summary>
        /// Read from the status attribute on the Bookings element itself, not from a child element.
        /// </summary>
        [XmlAttribute(AttributeName = "status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// Top-level element the serializer expects; Bookings is reached through Command.Bookings.
    /// </summary>
    [XmlRoot(ElementName = "Command")]
    public class Command
    {
        [XmlElement(ElementName = "Bookings")]
        public Bookings Bookings { get; set; }
    }
}
