using Newtonsoft.Json;

namespace DorviLia.Core.Integrations.Webex;

// Shapes of the Webex REST and xAPI answers that WebexCommands reads, and of the bookings it sends.

/// <summary>A booking as Bookings.List returns it.</summary>
public class WebexBooking
{
    public string Id { get; set; }
    public string Title { get; set; }
}

/// <summary>Answer of xapi/command/Bookings.List.</summary>
public class WebexBookingsDTO
{
    public ResultDTO result { get; set; }

    public class ResultDTO
    {
        public List<WebexBooking> Booking { get; set; }
    }
}

/// <summary>A booking sent with Bookings.Put.</summary>
public class WebexBookingDTO
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Privacy { get; set; }
    public string Protocol { get; set; }
    public string MeetingPlatform { get; set; }
    public TimeDTO Time { get; set; }
    public OrganizerDTO Organizer { get; set; }
    public string Number { get; set; }

    public class TimeDTO
    {
        public string StartTime { get; set; }
        public int Duration { get; set; }
        public int StartTimeBuffer { get; set; }
        public int EndTimeBuffer { get; set; }
    }

    public class OrganizerDTO
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }
}

/// <summary>Answer of xapi/command/Bookings.Put.</summary>
public class WebexBookingsPutResponse
{
    public ResultDTO result { get; set; }

    public class ResultDTO
    {
        public int Added { get; set; }
    }
}

/// <summary>Answer of GET devices: the devices are under "items".</summary>
public class WebexDevicesDTO
{
    [JsonProperty("items")]
    public List<WebexDeviceDTO> Devices { get; set; }
}

/// <summary>A device of the Webex devices API.</summary>
public class WebexDeviceDTO
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public string WorkspaceId { get; set; }
    public string PersonId { get; set; }
    public string Serial { get; set; }
    public string Ip { get; set; }
    public string Software { get; set; }
    public string PrimarySipUrl { get; set; }
    public List<string> SipUrls { get; set; }
}

/// <summary>An error answer of the Webex API.</summary>
public class WebexMessageDTO
{
    public string message { get; set; }
}

/// <summary>Answer of xapi/status for RoomAnalytics.*; RoomAnalytics is null on devices without sensors.</summary>
public class RoomAnalyticsDTO
{
    public ResultDTO result { get; set; }

    public class ResultDTO
    {
        public Newtonsoft.Json.Linq.JObject RoomAnalytics { get; set; }
    }
}

/// <summary>Answer of xapi/status for RoomAnalytics.* as CheckForSensors reads it.</summary>
public class WebexRoomAnalyticsDTO : RoomAnalyticsDTO
{
}

/// <summary>Answer of xapi/status for httpfeedback[*].*.</summary>
public class WebexHttpFeedbackDTO
{
    public ResultDTO result { get; set; }

    public class ResultDTO
    {
        public List<HttpFeedbackDTO> HttpFeedback { get; set; }
    }

    public class HttpFeedbackDTO
    {
        public int id { get; set; }
        public string URL { get; set; }
        public string Format { get; set; }
        public List<ExpressionDTO> Expression { get; set; }
    }

    public class ExpressionDTO
    {
        public int id { get; set; }
        public string value { get; set; }
    }
}

/// <summary>Answer of xapi/status for Call[*].*.</summary>
public class CurrentCallsDTO
{
    public ResultDTO result { get; set; }

    public class ResultDTO
    {
        public List<CallDTO> Call { get; set; }
    }

    public class CallDTO
    {
        public int id { get; set; }
        public string Status { get; set; }
        public string CallbackNumber { get; set; }
    }
}

/// <summary>Answer of xapi/status for audio.microphones.mute.</summary>
public class MicrophoneMuteStatus
{
    public ResultDTO Result { get; set; }

    public class ResultDTO
    {
        public AudioDTO Audio { get; set; }
    }

    public class AudioDTO
    {
        public MicrophonesDTO Microphones { get; set; }
    }

    public class MicrophonesDTO
    {
        public string Mute { get; set; }
    }
}
