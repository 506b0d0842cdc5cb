using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace DorviLia.SMS.Library.CalendarIntegration
{
	public enum TextMatching
	{
		Equals,
		StartsWith,
		Contains
	}

	/// <summary>
	/// Where TemplateInserter puts its template: after the delimiter node, then past the matches
	/// of each rule in order.
	/// </summary>
	public class SkipRuleSet
	{
		public SkipRuleDelimiter Delimiter { get; }
		public List<SkipRule> Rules { get; }

		public SkipRuleSet(SkipRuleDelimiter delimiter, List<SkipRule> rules)
		{
			Delimiter = delimiter;
			Rules = rules;
		}
	}

	/// <summary>
	/// A node that matches either the CSS selector or, after trimming, the exact inner text. Either
	/// may be null.
	/// </summary>
	public class SkipRuleDelimiter
	{
		public string CssSelector { get; }
		public string InnerText { get; }

		public SkipRuleDelimiter(string cssSelector, string innerText)
		{
			CssSelector = cssSelector;
			InnerText = innerText;
		}
	}

	/// <summary>
	/// Skips past the Count-th matching node. A rule that is not Required counts as completed even
	/// when fewer matches are found.
	/// </summary>
	public abstract class SkipRule
	{
		public int Count { get; }
		public bool Required { get; }

		protected SkipRule(int count, bool required)
		{
			Count = count;
			Required = required;
		}

		public abstract List<HtmlNode> GetMatches(List<HtmlNode> allNodes);
	}

	/// <summary>
	/// Matches text nodes whose trimmed text equals, starts with or contains Text (case-sensitive).
	/// </summary>
	public class TextSkipRule : SkipRule
	{
		public string Text { get; }
		public TextMatching Matching { get; }

		public TextSkipRule(string text, TextMatching matching, int count, bool required) : base(count, required)
		{
			Text = text;
			Matching = matching;
		}

		public override List<HtmlNode> GetMatches(List<HtmlNode> allNodes)
		{
			return allNodes.Where(x => x.NodeType == HtmlNodeType.Text && IsMatch(x.InnerText.Trim('\n').Trim())).ToList();
		}

		private bool IsMatch(string text)
		{
			return Matching switch
			{
				TextMatching.Equals => text.Equals(Text),
				TextMatching.StartsWith => text.StartsWith(Text),
				TextMatching.Contains => text.Contains(Text),
				_ => false
			};
		}
	}
}
