/*
 * Each test builds a fresh inserter through the factory, using a stub provider whose template
 * carries a %URI% placeholder, and reads bodytext, bodyupdated and verified from the result. The
 * output of one run is fed into the next to check replacement. Bodies without the divider line go
 * through UpdateOrAppendTemplate instead.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.CalendarIntegration;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.SmsLibrary;

// The Zoom inserter through the factory: where the dial-in template lands in a Zoom invitation,
// and that a second run replaces it instead of adding another.
public class TemplateInserterTests
{
    /// <summary>
    /// Serves the template only for zoomInsertionTemplate.html and returns an empty string for any
    /// other name.
    /// </summary>
    private sealed class Templates : ITemplateProvider
    {
        public string GetTemplate(string templateName) => templateName == "zoomInsertionTemplate.html" ? "<p>Video: %URI%</p>" : "";
    }

    /// <summary>
    /// The div of box-drawing dashes is the divider; the invitation paragraph after it and the
    /// After paragraph bracket where the span must go.
    /// </summary>
    private const string ZoomBody = "<html><body><div>" + "──────────" + "</div><p>Join Zoom Meeting<br>https://zoom.us/j/123<br>Meeting ID: 123<br>Passcode: 9<br>One tap<br>+1 555<br></p><p>After</p></body></html>";

    private static TemplateInserter Zoom() =>
        new TemplateInserterFactory(new TemplateInserter[] { new ZoomTemplateInserter(NullLogger<ZoomTemplateInserter>.Instance, new Templates()) })
            .Create(BasicmeetingtypeEnum.Zoom);

    [Fact]
    public void Zoom_invitation_gets_the_template_after_the_invitation_text()
    {
        // %URI% in the template is replaced by this URI, and the result is wrapped in a span with
        // id SynergyJoin.
        var result = Zoom().CreateNewBodyText(ZoomBody, "sip:123@video.example");

        Assert.True(result.bodyupdated);
        Assert.True(result.verified);
        Assert.Contains("<span id=\"SynergyJoin\"><p>Video: sip:123@video.example</p></span>", result.bodytext);
        Assert.True(result.bodytext.IndexOf("https://zoom.us/j/123") < result.bodytext.IndexOf("SynergyJoin"));
        Assert.True(result.bodytext.IndexOf("SynergyJoin") < result.bodytext.IndexOf("After"));
    }

    [Fact]
    public void A_second_run_replaces_the_inserted_template()
    {
        var first = Zoom().CreateNewBodyText(ZoomBody, "sip:1@video.example");
        var second = Zoom().CreateNewBodyText(first.bodytext, "sip:2@video.example");

        Assert.True(second.bodyupdated);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(second.bodytext, "SynergyJoin"));
        Assert.Contains("sip:2@video.example", second.bodytext);
        Assert.DoesNotContain("sip:1@video.example", second.bodytext);

        // Running again with the URI already present reports no update and returns the text
        // unchanged.
        var third = Zoom().CreateNewBodyText(second.bodytext, "sip:2@video.example");
        Assert.False(third.bodyupdated);
        Assert.Equal(second.bodytext, third.bodytext);
    }

    [Fact]
    public void Body_without_the_delimiter_is_not_verified_but_can_be_appended_to()
    {
        const string body = "<html><body><p>Lunch</p></body></html>";

        var created = Zoom().CreateNewBodyText(body, "sip:3@video.example");
        Assert.False(created.verified);
        // Without the divider, bodytext comes back empty rather than as the input body.
        Assert.Equal(string.Empty, created.bodytext);

        var appended = Zoom().UpdateOrAppendTemplate(body, "sip:3@video.example");
        Assert.EndsWith("<span id=\"SynergyJoin\"><p>Video: sip:3@video.example</p></span>", appended.bodytext);
    }

    [Fact]
    public void Meeting_types_without_an_inserter_get_none()
    {
        // Only a Zoom inserter is registered, so other meeting types yield null instead of an
        // exception.
        var factory = new TemplateInserterFactory(new TemplateInserter[] { new ZoomTemplateInserter(NullLogger<ZoomTemplateInserter>.Instance, new Templates()) });

        Assert.Null(factory.Create(BasicmeetingtypeEnum.LocalMeeting));
        Assert.Null(factory.Create(BasicmeetingtypeEnum.MSTeams));
    }
}
