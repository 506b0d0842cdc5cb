/*
 * Names the setup option keys and converts the primary calendar choice between its stored string
 * and the PrimaryCalendarOption enum, accepting values that still carry JSON quotes.
 */
using System.Text.Json;

namespace DorviLia.ConfigV2.ConfigurationSetup;

public abstract class ConfigurationSetupKeys
{
    public const string PrimaryCalendar = "PrimaryCalendar";
    public const string PrimaryPlatform = "PrimaryPlatform";
    public const string PrimaryPlatformCloud = "PrimaryPlatformCloud";
}

public static class PrimaryCalendarOptions
{
    public const string Microsoft365 = "Microsoft365";
    public const string GoogleCalendar = "Gcal";
    public const string MicrosoftExchangeEws = "Ews";

    public static PrimaryCalendarOption Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return PrimaryCalendarOption.Unknown;

        var normalized = Normalize(value);

        // Null or blank input gives Unknown. Otherwise the normalized text must match exactly and
        // case-sensitively, so "ews" gives Unknown while "\"Ews\"" gives MicrosoftExchangeEws.
        return normalized switch
        {
            Microsoft365 => PrimaryCalendarOption.Microsoft365,
            GoogleCalendar => PrimaryCalendarOption.GoogleCalendar,
            MicrosoftExchangeEws => PrimaryCalendarOption.MicrosoftExchangeEws,
            _ => PrimaryCalendarOption.Unknown
        };
    }

    public static string ToStoredValue(PrimaryCalendarOption option)
    {
        // Unknown and any undefined enum value become an empty string, which Parse turns back into
        // Unknown.
        return option switch
        {
            PrimaryCalendarOption.Microsoft365 => Microsoft365,
            PrimaryCalendarOption.GoogleCalendar => GoogleCalendar,
            PrimaryCalendarOption.MicrosoftExchangeEws => MicrosoftExchangeEws,
            _ => string.Empty
        };
    }

    public static bool SupportsJoinById(PrimaryCalendarOption? option)
    {
        return option == PrimaryCalendarOption.Microsoft365;
    }

    private static string Normalize(string value)
    {
        var trimmed = value.Trim();
        try
        {
            // A quoted value is decoded as a JSON string so escapes are resolved. A malformed one,
            // such as "\"abc", throws, is caught, and falls through to plain quote trimming.
            if (trimmed.StartsWith('"'))
                return JsonSerializer.Deserialize<string>(trimmed) ?? trimmed.Trim('"');
        }
        catch (JsonException)
        {
        }

        return trimmed.Trim('"');
    }
}
