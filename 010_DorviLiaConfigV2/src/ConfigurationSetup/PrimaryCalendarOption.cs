namespace DorviLia.ConfigV2.ConfigurationSetup;

/// <summary>
/// The calendar platform chosen at first run; PrimaryCalendarOptions maps it to and from the stored text.
/// </summary>
public enum PrimaryCalendarOption
{
    Unknown,
    Microsoft365,
    GoogleCalendar,
    MicrosoftExchangeEws
}
