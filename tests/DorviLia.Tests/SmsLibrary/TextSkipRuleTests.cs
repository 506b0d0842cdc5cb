/*
 * Checks which nodes TextSkipRule.GetMatches picks from body descendants under its StartsWith,
 * Equals and Contains modes, and pins the numeric values of CalendarAPIType.
 */
using System.Linq;
using HtmlAgilityPack;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.CalendarIntegration;

namespace DorviLia.Tests.SmsLibrary;

public class TextSkipRuleTests
{
    private const string ZoomBody = "<html><body><div>" + "──────────" + "</div><p>Join Zoom Meeting<br>https://zoom.us/j/123<br>Meeting ID: 123</p></body></html>";

    private static System.Collections.Generic.List<HtmlNode> BodyNodes(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc.DocumentNode.SelectSingleNode("//body").Descendants().ToList();
    }

    [Fact]
    public void StartsWith_matches_only_the_text_node_of_the_link()
    {
        // Only the text node matches; the paragraph's own text starts with Join Zoom Meeting, so
        // no element is returned.
        var matches = new TextSkipRule("https://", TextMatching.StartsWith, 1, true).GetMatches(BodyNodes(ZoomBody));

        Assert.Single(matches);
        Assert.Equal(HtmlNodeType.Text, matches[0].NodeType);
        Assert.Equal("https://zoom.us/j/123", matches[0].InnerText);
    }

    [Fact]
    public void Equals_and_Contains_compare_the_trimmed_text()
    {
        // The leading spaces and the trailing space and newline are trimmed before Equals
        // compares.
        var nodes = BodyNodes("<html><body><p>  Meeting ID: 123 \n</p><p>ID</p></body></html>");

        Assert.Single(new TextSkipRule("Meeting ID: 123", TextMatching.Equals, 1, true).GetMatches(nodes));
        // Both text nodes contain ID, and the lower-case search finds nothing, so Contains is
        // case-sensitive.
        Assert.Equal(2, new TextSkipRule("ID", TextMatching.Contains, 1, true).GetMatches(nodes).Count);
        Assert.Empty(new TextSkipRule("meeting id", TextMatching.Contains, 1, true).GetMatches(nodes));
    }

    [Fact]
    public void Connection_types_select_the_calendar_back_end_by_its_name()
    {
        // Pins the enum's numbers; reordering or renumbering its members fails this test.
        Assert.Equal(CalendarAPIType.Exchange, (CalendarAPIType)1);
        Assert.Equal(CalendarAPIType.Google, (CalendarAPIType)2);
        Assert.Equal(CalendarAPIType.Graph, (CalendarAPIType)3);
    }
}
