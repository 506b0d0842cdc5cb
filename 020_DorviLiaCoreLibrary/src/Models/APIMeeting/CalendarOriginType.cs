namespace DorviLia.Core.Library.Models.APIMeeting;

/// <summary>
/// The calendar a meeting was read from. Exchange is zero, the default of a meeting stored without
/// an origin.
/// </summary>
public enum CalendarOriginType
{
    Exchange = 0,
    MicrosoftGraph = 1,
    Google = 2,
    Ldap = 3,
    HandshakeRequest = 4,

    // The names the integrations and the stored meetings use for the same calendars.
    EXCHANGE = Exchange,
    EWS = Exchange,
    ExchangeWebservice = Exchange,
    ExchangeGraph = MicrosoftGraph,
    Cloud = MicrosoftGraph,
    Googlecalendar = Google
}
