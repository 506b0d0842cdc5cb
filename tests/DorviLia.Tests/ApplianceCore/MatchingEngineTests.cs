/*
 * Checks that Engine.MatchFromText recognises meeting invitations from their text. It tests the
 * meeting type found for each provider, the URL it extracts, the BlueJeans video address it
 * derives, and a null result for text without a meeting.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using Microsoft.Extensions.Logging.Abstractions;
using MeetingType = DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum;

namespace DorviLia.Tests.ApplianceCore;

public class MatchingEngineTests
{
    /// <summary>
    /// Static, so one engine serves every test in the class.
    /// </summary>
    private static readonly Engine _engine = new Engine(NullLoggerFactory.Instance);

    [Theory]
    [InlineData("Join Zoom Meeting\nhttps://us02web.zoom.us/j/85512345678?pwd=abcDEF123\nMeeting ID: 855 1234 5678", MeetingType.Zoom)]
    [InlineData("Join the meeting: https://meet.google.com/xqj-iakd-cco\nOr dial in", MeetingType.GoogleMeet)]
    [InlineData("Join: https://bluejeans.com/123456789\nThanks", MeetingType.BlueJeans)]
    [InlineData("Microsoft Teams meeting\nJoin on your computer: https://teams.microsoft.com/l/meetup-join/19%3ameeting_NjY0ZTQ%40thread.v2/0?context=%7b%22Tid%22%3a%22abc%22%7d\nMeeting ID: 123 456 789", MeetingType.MSTeams)]
    public void Invitation_gives_its_meeting_type(string body, MeetingType expected)
    {
        // A null result means nothing matched, as the last two tests show.
        var match = _engine.MatchFromText(body);

        Assert.NotNull(match);
        Assert.Equal(expected, match.Basicmeetingtype);
    }

    [Fact]
    public void Zoom_invitation_gives_the_meeting_url()
    {
        var match = _engine.MatchFromText("Join Zoom Meeting https://us02web.zoom.us/j/85512345678?pwd=abcDEF123 see you");

        Assert.NotNull(match);
        Assert.Contains("zoom.us/j/85512345678", match.MeetingUrl);
    }

    [Fact]
    public void Text_without_a_meeting_matches_nothing()
    {
        // A plain web link is not enough to count as a meeting.
        var match = _engine.MatchFromText("Lunch in the canteen at noon, see https://www.example.org/menu for the menu.");

        Assert.Null(match);
    }

    [Fact]
    public void BlueJeans_url_is_turned_into_its_video_address()
    {
        var match = _engine.MatchFromText("Join: https://bluejeans.com/123456789\nThanks");

        Assert.Equal("123456789@bjn.vc", match.VideoconferenceUri);
        Assert.Equal("123456789", match.VideoConferenceId);
    }

    [Fact]
    public void Empty_text_is_not_matched()
    {
        // Text made only of whitespace gives null rather than an empty match.
        Assert.Null(_engine.MatchFromText("  "));
    }
}
