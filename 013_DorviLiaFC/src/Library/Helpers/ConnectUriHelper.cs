/*
 * Classifies dialed Connect SIP URIs by matching them against a static table of prefixes: whether
 * they are quick-connect URIs, which meeting type a two-character prefix maps to, dual-screen and
 * static-meeting flags, and option letters carried in a ".-letters-." segment. Option letters are
 * read from the raw URI with one regex. Prefix checks first wash and lowercase the URI and strip
 * that segment. GetConnectUriDetails combines the call options and quick-connect info into one
 * result. Join-by-id URIs carry a base64url JSON payload that is decoded and checked before it is
 * returned as meeting info.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.Library.Helpers;

/// <summary>
/// Helper class that has methods for Connect SIP URIs
/// </summary>
public partial class ConnectUriHelper
{
    /// <summary>
    /// Matches a dot, hyphen, one or more lowercase letters, hyphen and dot, e.g. ".-dx-." in
    /// "go.-dx-.acme@host"; the option checks search the whole match value, delimiters included,
    /// for their letter.
    /// </summary>
    private const string _extraOptionsRegex = @"\.\-([a-z])+\-\.";
    /// <summary>
    /// Built per instance from the shared table, keeping table order, so lookups over it still take
    /// the first table entry that matches.
    /// </summary>
    private readonly List<ConnectSipUriItem> _withMeetingType;
    private readonly Regex _regexUriOptions;

    /// <summary>
    /// Lookups take the first match in this order, so "t." resolves to Teams before TeamsPersonal;
    /// prefix tests use StartsWith, so "go." also matches "go.demo…" URIs. The capacity equals the
    /// 25 entries listed.
    /// </summary>
    private static readonly List<ConnectSipUriItem> _sipuris = new(25)
    {
        // DorviLia
        new("connect@", isConnectGoSipUri: true),
        new("go@", isConnectGoSipUri: true),
        new("go1@", isConnectGoSipUri: true, isDualScreen: true),
        new("go2@", isConnectGoSipUri: true, isDualScreen: true, isAdvancedDualScreen: true),
        new("join@", isConnectGoSipUri: true),
        new("meet@", isConnectGoSipUri: true),
        new("meeting@", isConnectGoSipUri: true),
        // Quick Connect
        new("connect.", isConnectGoSipUri: true),
        new("go.", isConnectGoSipUri: true),
        new("go1.", isConnectGoSipUri: true, isDualScreen: true),
        new("go2.", isConnectGoSipUri: true, isDualScreen: true, isAdvancedDualScreen: true),
        new("go.demo", isConnectGoSipUri: true, isStaticMeeting: true),
        new("go1.demo", isConnectGoSipUri: true, isDualScreen: true, isStaticMeeting: true),
        new("go2.demo", isConnectGoSipUri: true, isDualScreen: true, isAdvancedDualScreen: true, isStaticMeeting: true),
        new("join.", isConnectGoSipUri: true),
        new("meet.", isConnectGoSipUri: true),
        new("meeting.", isConnectGoSipUri: true),
        new("veldelor.", connectMeetingType: string.Empty, isConnectGoSipUri: false),
        // Other Connect Types
        new("g.", connectMeetingType: nameof(ConnectMeetingType.GoogleMeet), isConnectGoSipUri: false),
        new("f.", connectMeetingType: nameof(ConnectMeetingType.FaceTime), isConnectGoSipUri: false),
        new("t.", connectMeetingType: nameof(ConnectMeetingType.Teams), isConnectGoSipUri: false),
        new("t.", connectMeetingType: nameof(ConnectMeetingType.TeamsPersonal), isConnectGoSipUri: false),
        new("z.", connectMeetingType: nameof(ConnectMeetingType.Zoom), isConnectGoSipUri: false),
        new("o.", connectMeetingType: nameof(ConnectMeetingType.OVI), isConnectGoSipUri: false),
        new("jbi.", isConnectGoSipUri: false)
    };

    /// <summary>
    /// The class constructor
    /// </summary>
    public ConnectUriHelper()
    {
        // Entries with a null or empty meeting type, such as "veldelor.", are left out, so they never
        // yield a type.
        _withMeetingType = _sipuris
            .Where(u => !string.IsNullOrEmpty(u.ConnectMeetingType))
            .ToList();

        // Built once per instance and shared by GetExtraOptions and RemoveConnectOptions.
        _regexUriOptions = new(_extraOptionsRegex);
    }

    /// <summary>
    /// Tries to get the meeting type identifier from a Connect SIP URI.
    /// </summary>
    /// <param name="sipUri">The SIP URI to check</param>
    /// <param name="defaultWhenNotFound">Default to this value if no type is parsed</param>
    /// <returns>The inferred meeting type</returns>
    public string TryGetMeetingtypeFromConnectUri(string sipUri, string defaultWhenNotFound = "unknown-type-id")
    {
        string washedSipUri = UriHelper.Wash(sipUri);
        // Only the first two characters of the washed URI are compared, so only two-character
        // prefixes can match; e.g. "z.12345@host" gives "z." and yields Zoom.
        string? meetingType = _withMeetingType
            .Where(u => washedSipUri[..2] == u.SipUriStartsWith)
            .Select(u => u.ConnectMeetingType)
            .FirstOrDefault();
        // With no matching entry the query yields null, and the caller's default is returned.
        return meetingType ?? defaultWhenNotFound;
    }

    /// <summary>
    /// Any failure returns false with the out value null: no regex match, impossible padding, a
    /// decode or JSON exception, an unknown meeting type or a blank meeting id.
    /// </summary>
    public bool TryGetJoinByIdAndPasswordInfo(string sipUri, out JoinByIdAndPasswordInfo? joinByIdAndPasswordInfo)
    {
        joinByIdAndPasswordInfo = null;
        try
        {
            Match match = JbiBase64Regex().Match(sipUri);
            if (!match.Success)
            {
                return false;
            }

            // Turns the base64url alphabet into standard base64 so Convert can decode it.
            string base64Encoded = match.Groups["data"].Value
                .Replace('-', '+')
                .Replace('_', '/');

            // Restores stripped padding: length 10 gives mod 2 and "==" makes 12; mod 3 needs one
            // "="; mod 1 is never a valid base64 length and is rejected; mod 0 is left as is.
            int mod = base64Encoded.Length % 4;
            switch (mod)
            {
                case 2:
                    base64Encoded += "==";
                    break;
                case 3:
                    base64Encoded += "=";
                    break;
                case 1:
                    return false;
            }

            byte[] jsonBytes = Convert.FromBase64String(base64Encoded);
            JoinByIdAndPasswordInfo? jbiInfo =
                JsonSerializer.Deserialize<JoinByIdAndPasswordInfo>(
                    System.Text.Encoding.UTF8.GetString(jsonBytes));

            // The raw type from the payload must map to a known identifier, or the URI is
            // rejected.
            if (!ConnectMeetingTypeIdentifier.TryGetTypeFromJoinByIdAndPasswordMeeting(jbiInfo.MeetingType, out string? meetingType))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(jbiInfo.MeetingId))
            {
                return false;
            }

            // Replaces the raw payload value so callers receive the resolved identifier.
            jbiInfo.MeetingType = meetingType;
            joinByIdAndPasswordInfo = jbiInfo;

            return true;
        }
        catch
        {
            // Exceptions from decoding or deserializing become a plain false.
            return false;
        }
    }

    /// <summary>
    /// Anchored at the start of the raw URI: "jbi.", the payload up to the next dot, an optional
    /// ".-…-." segment, then "@".
    /// </summary>
    [GeneratedRegex(@"^jbi\.(?<data>[^.]+)(?:\.-[^.]+-\.)?@")]
    private static partial Regex JbiBase64Regex();

    /// <summary>
    /// Bit of a hack—currently expects the pattern *.(connect-identifier).(connect SIPuri) e.g.: xxxx.connect@, xxxx.meet., etc
    /// </summary>
    public string GetDomainPrefix(string meetingTypeIdentifier)
    {
        // Only entries that are not quick-join count. TeamsPersonal therefore also gets "t.", and
        // string.Empty gets "veldelor.". Any other unmatched type throws.
        string? apiType = _sipuris
            .Where(u => !u.IsConnectGoSipUri && u.ConnectMeetingType == meetingTypeIdentifier)
            .FirstOrDefault()?
            .SipUriStartsWith;
        // Set from the first non-quick-join entry whose type equals the identifier.
        if (apiType != null)
        {
            return apiType;
        }
        throw new Exception($"Can't determine domain prefix for meeting type identifier '{meetingTypeIdentifier}'.");
    }

    public bool HasDialedQuickConnectUri(string? sipUri)
    {
        if (string.IsNullOrEmpty(sipUri))
        {
            return false;
        }
        string washedSipUri = GetWashedUriWithoutConnectOptions(sipUri);
        // E.g. "go1.acme@host" matches "go1." and "connect@host" matches "connect@"; the washed
        // form is lowercased, so the case of the dialed URI doesn't matter.
        return _sipuris.Any(u => u.IsConnectGoSipUri && washedSipUri.StartsWith(u.SipUriStartsWith));
    }

    public string GetQuickConnectCustomerSuffix(string sipUri)
    {
        string? customerSuffix = null;

        if (!HasDialedQuickConnectUri(sipUri))
        {
            throw new Exception($"Could not determine customer suffix for URI {sipUri}, since the URI is not for Quick Connect.");
        }

        string washedSipUriWithoutConnectOptions = GetWashedUriWithoutConnectOptions(sipUri);

        // Cuts everything after the first '@' so the search below ignores the host part.
        int parametersStartAt = washedSipUriWithoutConnectOptions.IndexOf('@');
        if (parametersStartAt != -1)
        {
            washedSipUriWithoutConnectOptions = washedSipUriWithoutConnectOptions[..(parametersStartAt + 1)];
        }
        // Takes the first word that follows a dot and ends at a dot or '@': "go.acme@x" gives
        // "acme", "go.demo.acme@x" gives "demo", and "connect@x" has no match, so null is
        // returned.
        const string pattern = @"\.(\w+?)(?:\.|@)";
        Match match = Regex.Match(washedSipUriWithoutConnectOptions, pattern);
        if (match.Success)
        {
            customerSuffix = match.Groups[1].Value;
        }
        return customerSuffix;
    }

    public string GetQuickConnectIdentifier(string sipUri)
    {
        if (!HasDialedQuickConnectUri(sipUri))
        {
            throw new Exception($"Could not determine Quick Connect Identifier for URI {sipUri}, since the URI is not for Quick Connect.");
        }

        string washedSipUriWithoutConnectOptions = GetWashedUriWithoutConnectOptions(sipUri);

        // The leading word before the first dot or '@': "go1.acme@x" gives "go1", "connect@x"
        // gives "connect".
        const string pattern = @"^(\w+)(?:\.|@)";
        Match match = Regex.Match(washedSipUriWithoutConnectOptions, pattern);
        if (match.Success)
        {
            return match.Groups[1].Value;
        }
        throw new Exception($"Failed to determine Quick Connect Identifier for URI: {washedSipUriWithoutConnectOptions}");
    }

    private bool GetQuickConnectIsStaticMeeting(string? sipUri)
    {
        if (string.IsNullOrEmpty(sipUri))
        {
            return false;
        }
        string washedSipUri = GetWashedUriWithoutConnectOptions(sipUri);
        // Only the "demo" entries count, so "go.demo.acme@x" is static and "go.acme@x" is not.
        return _sipuris.Where(u => u.IsConnectGoSipUri && u.IsStaticMeeting).Any(u => washedSipUri.StartsWith(u.SipUriStartsWith));
    }

    public ConnectUriDetails GetConnectUriDetails(string uri)
    {
        return new ConnectUriDetails
        {
            UriRaw = uri,
            CallOptions = GetCallOptionsFromUri(uri),
            QuickConnectInfo = GetQuickConnectInfoFromUri(uri)
        };
    }

    /// <summary>
    /// True for the go1/go2 prefixes, for a 'd' option, or, when an options segment exists,
    /// whenever IsDualScreenAlways holds.
    /// </summary>
    public bool IsDualScreen(string uri)
    {
        if (HasDialedDualScreenSipUri(uri) || HasDialedAdvancedDualScreenSipUri(uri))
        {
            return true;
        }
        Match optionsMatch = GetExtraOptions(uri);
        return optionsMatch.Success && (optionsMatch.Value.Contains('d') || IsDualScreenAlways(uri));
    }

    private bool HasDialedDualScreenSipUri(string uri)
    {
        string washedSipUri = GetWashedUriWithoutConnectOptions(uri);
        return _sipuris.Where(u => u.IsDualScreen).Any(u => washedSipUri.StartsWith(u.SipUriStartsWith));
    }

    private bool HasDialedAdvancedDualScreenSipUri(string uri)
    {
        string washedSipUri = GetWashedUriWithoutConnectOptions(uri);
        return _sipuris.Where(u => u.IsAdvancedDualScreen).Any(u => washedSipUri.StartsWith(u.SipUriStartsWith));
    }

    /// <summary>
    /// The go2 prefixes or an 'a' option make dual screen always on.
    /// </summary>
    public bool IsDualScreenAlways(string uri)
    {
        if (HasDialedAdvancedDualScreenSipUri(uri))
        {
            return true;
        }
        Match optionsMatch = GetExtraOptions(uri);
        return optionsMatch.Success && optionsMatch.Value.Contains('a');
    }

    public bool IsSplashTurnedOff(string uri)
    {
        Match optionsMatch = GetExtraOptions(uri);
        // The 'x' option turns the splash screen off.
        return optionsMatch.Success && optionsMatch.Value.Contains('x');
    }

    public bool IsDomSnapShotting(string uri)
    {
        Match optionsMatch = GetExtraOptions(uri);
        // The 'y' option enables DOM snapshotting.
        return optionsMatch.Success && optionsMatch.Value.Contains('y');
    }

    public bool GetClosedCaptions(string uri)
    {
        Match optionsMatch = GetExtraOptions(uri);
        // The 'c' option turns closed captions on.
        return optionsMatch.Success && optionsMatch.Value.Contains('c');
    }

    private CallOptions GetCallOptionsFromUri(string uri)
    {
        // Each flag re-runs its own regex match on the raw URI.
        return new CallOptions
        {
            DualScreen = IsDualScreen(uri),
            DualScreenAlways = IsDualScreenAlways(uri),
            TurnOffSplashScreen = IsSplashTurnedOff(uri),
            DomSnapShotting = IsDomSnapShotting(uri)
        };
    }

    private QuickConnectInfo GetQuickConnectInfoFromUri(string uri)
    {
        // The identifier, suffix and static flag are filled only for quick-connect URIs, so the
        // throwing guards in those methods can't fire here.
        QuickConnectInfo quickConnect = new()
        {
            IsQuickConnect = HasDialedQuickConnectUri(uri)
        };
        if (quickConnect.IsQuickConnect)
        {
            quickConnect.QuickConnectIdentifier = GetQuickConnectIdentifier(uri);
            quickConnect.QuickConnectThemeSuffix = GetQuickConnectCustomerSuffix(uri);
            quickConnect.IsStaticMeeting = GetQuickConnectIsStaticMeeting(uri);
        }
        return quickConnect;
    }

    private string GetWashedUriWithoutConnectOptions(string uri)
    {
        // Order matters: wash, lowercase, then strip options; a result that is empty or whitespace
        // throws instead of matching nothing.
        string washedUri = UriHelper.Wash(uri).ToLower();
        string washedMeetingIdWithoutOptions = RemoveConnectOptions(washedUri);
        if (string.IsNullOrWhiteSpace(washedMeetingIdWithoutOptions))
        {
            throw new Exception($"The URI {uri} was empty after removing Connect Options.");
        }
        return washedMeetingIdWithoutOptions;
    }

    private Match GetExtraOptions(string uri)
    {
        return _regexUriOptions.Match(uri);
    }

    public string RemoveConnectOptions(string uri)
    {
        // Removes every options segment; a null URI is treated as empty.
        return _regexUriOptions.Replace(uri ?? string.Empty, string.Empty);
    }

    public List<ConnectSipUriItem> GetAllConnectSipUris()
    {
        // Hands out the shared static list itself, so changes made through it affect every
        // instance.
        return _sipuris;
    }
}
