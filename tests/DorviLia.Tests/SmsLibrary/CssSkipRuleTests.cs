/*
 * Checks which nodes CssSkipRule.GetMatches picks from a flat list of body descendants, for class
 * and tag selectors, using a sample invitation body.
 */
using System.Linq;
using HtmlAgilityPack;
using DorviLia.SMS.Library.CalendarIntegration;

namespace DorviLia.Tests.SmsLibrary;

public class CssSkipRuleTests
{
    // The shape GoogleMeetTemplateInserter's rules look for: a button inside the main container,
    // then a table row.
    private const string MeetBody = "<html><body><div class=\"main-container-inner\"><a class=\"primary-button\" href=\"https://meet.google.com/abc\">Join</a>" +
        "<table><tr><td>Join by phone</td></tr><tr><td>+1 555</td></tr></table></div><br><br></body></html>";

    /// <summary>
    /// Descendants returns every node below body in document order, text nodes included, and that
    /// flat list is what GetMatches receives.
    /// </summary>
    private static System.Collections.Generic.List<HtmlNode> BodyNodes(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc.DocumentNode.SelectSingleNode("//body").Descendants().ToList();
    }

    [Fact]
    public void Class_selector_matches_the_button_element()
    {
        var matches = new CssSkipRule(".primary-button", 1, true).GetMatches(BodyNodes(MeetBody));

        var button = Assert.Single(matches);
        Assert.Equal("a", button.Name);
        Assert.Equal("Join", button.InnerText);
    }

    [Fact]
    public void Tag_selector_matches_every_element_of_that_tag_in_document_order()
    {
        var nodes = BodyNodes(MeetBody);

        var rows = new CssSkipRule("tr", 1, true).GetMatches(nodes);
        Assert.Equal(2, rows.Count);
        Assert.True(nodes.IndexOf(rows[0]) < nodes.IndexOf(rows[1]));
        // The body ends with two br elements after the container div.
        Assert.Equal(2, new CssSkipRule("br", 5, true).GetMatches(nodes).Count);
        // No element carries that class, so the result is an empty list rather than null.
        Assert.Empty(new CssSkipRule(".secondary-button", 1, false).GetMatches(nodes));
    }
}
