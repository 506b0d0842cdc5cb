using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using HtmlAgilityPack.CssSelectors.NetCore;

namespace DorviLia.SMS.Library.CalendarIntegration
{
	/// <summary>
	/// Matches the nodes that the CSS selector selects, the same way the delimiter does.
	/// </summary>
	public class CssSkipRule : SkipRule
	{
		public string CssSelector { get; }

		public CssSkipRule(string cssSelector, int count, bool required) : base(count, required)
		{
			CssSelector = cssSelector;
		}

		public override List<HtmlNode> GetMatches(List<HtmlNode> allNodes)
		{
			return allNodes.QuerySelectorAll(CssSelector).ToList();
		}
	}
}
