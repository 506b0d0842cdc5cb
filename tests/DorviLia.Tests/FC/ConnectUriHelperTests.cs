/*
 * Checks how ConnectUriHelper reads dialed SIP URIs: the quick-connect identifier, theme suffix
 * and call options, meeting type prefixes, the removal of options, and the decoding of join-by-id
 * payloads.
 */
using System.Text;
using DorviLia.FC.Library.Helpers;

namespace DorviLia.Tests.FC;

// The SIP URI rules of Connect: prefixes name the meeting type or Quick Connect, ".-xyz-." carries
// call options, and "jbi." carries a join-by-id meeting as base64 JSON.
public class ConnectUriHelperTests
{
    private readonly ConnectUriHelper _helper = new();

    /// <summary>
    /// Encodes the JSON as base64url without padding, which is the form the helper is expected to
    /// decode: trailing '=' removed, '+' made '-' and '/' made '_'.
    /// </summary>
    private static string JbiUri(string json) =>
        "jbi." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "@connect.example.com";

    [Fact]
    public void A_quick_connect_uri_gives_identifier_suffix_and_options()
    {
        // In "go2.acme.-xc-.", go2 is the identifier and acme the theme suffix, and the letters
        // between ".-" and "-." select the options.
        var details = _helper.GetConnectUriDetails("go2.acme.-xc-.@connect.example.com");

        Assert.True(details.QuickConnectInfo.IsQuickConnect);
        Assert.Equal("go2", details.QuickConnectInfo.QuickConnectIdentifier);
        Assert.Equal("acme", details.QuickConnectInfo.QuickConnectThemeSuffix);
        Assert.False(details.QuickConnectInfo.IsStaticMeeting);
        // The letters x and c together switch on three flags, while DomSnapShotting stays off.
        Assert.True(details.CallOptions.DualScreen);
        Assert.True(details.CallOptions.DualScreenAlways);
        Assert.True(details.CallOptions.TurnOffSplashScreen);
        Assert.False(details.CallOptions.DomSnapShotting);
    }

    [Fact]
    public void Demo_uris_are_static_meetings_and_plain_go_has_no_suffix()
    {
        Assert.True(_helper.GetConnectUriDetails("go.demo@connect.example.com").QuickConnectInfo.IsStaticMeeting);
        Assert.Null(_helper.GetQuickConnectCustomerSuffix("go@connect.example.com"));
        Assert.False(_helper.IsDualScreen("go.acme@connect.example.com"));
        // Dual screen comes only from the option block: "go.acme" alone is not dual screen, but
        // "go.acme.-d-." is.
        Assert.True(_helper.IsDualScreen("go.acme.-d-.@connect.example.com"));
    }

    [Fact]
    public void A_meeting_type_prefix_names_the_type_and_the_first_t_entry_wins()
    {
        Assert.Equal("Zoom", _helper.TryGetMeetingtypeFromConnectUri("z.123456789@connect.example.com"));
        Assert.Equal("Teams", _helper.TryGetMeetingtypeFromConnectUri("t.12345@connect.example.com"));
        // An unrecognised prefix yields the literal "unknown-type-id" rather than null or an
        // exception.
        Assert.Equal("unknown-type-id", _helper.TryGetMeetingtypeFromConnectUri("q.12345@connect.example.com"));
        // TeamsPersonal shares the "t." prefix with Teams, so a lookup by prefix returns the first
        // entry, Teams.
        Assert.Equal("t.", _helper.GetDomainPrefix("TeamsPersonal"));
        // Assert.Throws needs the exact type, so an unknown type must raise a plain Exception.
        Assert.Throws<Exception>(() => _helper.GetDomainPrefix("NoSuchType"));
    }

    [Fact]
    public void Other_meeting_types_are_not_quick_connect()
    {
        Assert.False(_helper.HasDialedQuickConnectUri("z.123456789@connect.example.com"));
        Assert.False(_helper.HasDialedQuickConnectUri(null));
        Assert.Throws<Exception>(() => _helper.GetQuickConnectIdentifier("z.123456789@connect.example.com"));
        // Removing options drops the whole ".-dx-." block and leaves the rest of the address
        // unchanged.
        Assert.Equal("go.acme@connect.example.com", _helper.RemoveConnectOptions("go.acme.-dx-.@connect.example.com"));
    }

    [Fact]
    public void A_join_by_id_uri_is_decoded_into_the_meeting()
    {
        Assert.True(_helper.TryGetJoinByIdAndPasswordInfo(JbiUri("{\"M\":\" zoom \",\"I\":\"987654321\",\"P\":\"abc\"}"), out var info));

        // The M value " zoom " comes back trimmed and as "Zoom", so the type is matched ignoring
        // case and surrounding spaces.
        Assert.Equal("Zoom", info!.MeetingType);
        Assert.Equal("987654321", info.MeetingId);
        Assert.Equal("abc", info.MeetingPassword);
    }

    [Fact]
    public void A_malformed_or_incomplete_join_by_id_uri_is_refused()
    {
        Assert.False(_helper.TryGetJoinByIdAndPasswordInfo("jbi.%%%not-base64%%%@connect.example.com", out var malformed));
        // A decode failure returns false and leaves the out value null.
        Assert.Null(malformed);
        Assert.False(_helper.TryGetJoinByIdAndPasswordInfo(JbiUri("{\"M\":\"webex\",\"I\":\"1\"}"), out _));
        Assert.False(_helper.TryGetJoinByIdAndPasswordInfo(JbiUri("{\"M\":\"teams\",\"I\":\" \"}"), out _));
        Assert.False(_helper.TryGetJoinByIdAndPasswordInfo("go.acme@connect.example.com", out _));
    }
}
