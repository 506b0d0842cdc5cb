using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using HtmlAgilityPack.CssSelectors.NetCore;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.CalendarIntegration
{
	/// <summary>
	/// Base for inserting join details into a calendar body. The insert is wrapped in a span with
	/// id SynergyJoin so that a later call finds and replaces it instead of adding a second copy.
	/// </summary>
	public abstract class TemplateInserter
	{
		private ILogger logger;
		private readonly ITemplateProvider templateProvider;

		/// <summary>
		/// This id must stay equal to the one FindInsertedTemplate looks for. If they differ, no
		/// insert is ever found and every call adds another one.
		/// </summary>
		private const string _startTag = "<span id=\"SynergyJoin\">";
		private const string _endTag = "</span>";

		public abstract string Template { get; }

		public abstract SkipRuleSet RuleSet { get; }

		protected TemplateInserter(ILogger logger, ITemplateProvider templateProvider)
		{
			this.logger = logger;
			this.templateProvider = templateProvider;
		}

		/// <summary>
		/// Called after %URI% has already been replaced. scheduledMeeting may be null.
		/// </summary>
		protected virtual string ReplaceVariables(string template, ScheduledMeeting scheduledMeeting)
		{
			return template;
		}

		/// <summary>
		/// Returns an empty string when Template is null or empty. Otherwise it returns the filled
		/// template inside the span: Template "Join %URI%" with uri "sip:a" gives &lt;span
		/// id="SynergyJoin"&gt;Join sip:a&lt;/span&gt;.
		/// </summary>
		public string GetTemplateWithVariablesReplaced(string body_text, string uri, ScheduledMeeting scheduledMeeting = null)
		{
			if (string.IsNullOrEmpty(Template))
			{
				logger.JalviviaInformation("Template is empty");

				// No point doing anything else
				return string.Empty;
			}

			string body = Template;

			body = body.Replace("%URI%", uri);
			body = ReplaceVariables(body, scheduledMeeting);

			// Insert the tags around template
			body = _startTag + body + _endTag;

			return body;
		}

		#region HtmlDocInsert functions

		/// <summary>
		/// Find within the HTML the insertion span tag (based on the id)
		/// </summary>
		/// <param name="doc">The HTML doc.</param>
		/// <returns>An HTML Node if found or null if not.</returns>
		private HtmlNode FindInsertedTemplate(HtmlDocument doc)
		{
			return doc.DocumentNode.Descendants().FirstOrDefault(x => x.Id == "SynergyJoin");
		}

		/// <summary>
		/// Returns null only when no span is found. The node offsets index into bodyText, so doc
		/// must have been loaded from this same string.
		/// </summary>
		private TemplateInsertionOutput? ReplaceExistingTemplate(HtmlDocument doc, string bodyText, string uri, ScheduledMeeting meeting = null)
		{
			if (bodyText == null)
			{
				bodyText = "";
			}

			HtmlNode templateNode = FindInsertedTemplate(doc);

			if (templateNode == null)
			{
				return null;
			}

			string newTemplate = GetTemplateWithVariablesReplaced(bodyText, uri, meeting);

			// If the span's original markup equals the new markup, the body is returned untouched
			// with bodyupdated false. An empty Template gives an empty replacement, which removes
			// the span.
			bool bodyUpdated = !string.Equals(bodyText.Substring(templateNode.OuterStartIndex, templateNode.OriginalOuterLength), newTemplate, StringComparison.Ordinal);

			if (bodyUpdated)
			{
				bodyText = ReplaceAt(bodyText, newTemplate, templateNode.OuterStartIndex, templateNode.OriginalOuterLength);
			}

			return new TemplateInsertionOutput { bodytext = bodyText, bodyupdated = bodyUpdated, verified = true };
		}

		/// <summary>
		/// The main method to call when wanting a new body text, uses the RuleSet to calculate where to insert the template.
		/// </summary>
		/// <param name="bodyText"></param>
		/// <param name="uri"></param>
		/// <param name="scheduledMeeting"></param>
		/// <returns></returns>
		public TemplateInsertionOutput CreateNewBodyText(string bodyText, string uri, ScheduledMeeting scheduledMeeting = null)
		{
			HtmlDocument doc = new HtmlDocument();
			doc.LoadHtml(bodyText);

			// An existing span always wins, and the skip rules only pick the spot on first
			// insertion.
			TemplateInsertionOutput? existingTemplateResult = ReplaceExistingTemplate(doc, bodyText, uri, scheduledMeeting);
			if (existingTemplateResult != null)
			{
				return existingTemplateResult.Value;
			}

			// Invite hasn't been set up yet
			logger.JalviviaDebug("Updating invite with video dial in, URI : " + uri);

			string template = GetTemplateWithVariablesReplaced(bodyText, uri, scheduledMeeting);
			string newBodyText = CreateHtmlDocWithTemplate(doc, bodyText, uri, template, RuleSet);

			// An empty result means no insertion point was found. In that case bodytext is empty
			// too, not the original body.
			if (newBodyText != string.Empty)
			{
				logger.JalviviaDebug("Invite updated");
				return new TemplateInsertionOutput { bodytext = newBodyText, bodyupdated = true, verified = true };
			}

			// If inserted text is empty we failed
			logger.JalviviaDebug("Invite update failed");
			return new TemplateInsertionOutput { bodytext = newBodyText, bodyupdated = false, verified = false };
		}

		/// <summary>
		/// Replaces an existing span the same way CreateNewBodyText does. Otherwise it ignores the
		/// skip rules and appends at the very end of the string, after any closing html tags.
		/// </summary>
		public TemplateInsertionOutput UpdateOrAppendTemplate(string bodyText, string uri, ScheduledMeeting meeting = null)
		{
			if (bodyText == null)
			{
				bodyText = "";
			}

			HtmlDocument doc = new HtmlDocument();
			doc.LoadHtml(bodyText);
			TemplateInsertionOutput? existingTemplateResult = ReplaceExistingTemplate(doc, bodyText, uri, meeting);
			if (existingTemplateResult != null)
			{
				return existingTemplateResult.Value;
			}

			bodyText += GetTemplateWithVariablesReplaced(bodyText, uri, meeting);

			return new TemplateInsertionOutput { bodytext = bodyText, bodyupdated = true, verified = true };

		}


		/// <summary>
		/// Inserts a string at an index
		/// </summary>
		/// <param name="body">The invite body that we are inserting into</param>
		/// <param name="template">The template that we are inserting into the invite body</param>
		/// <param name="index">The index that we wish to insert template at</param>
		/// <returns>The new Body containing the template</returns>
		private string InsertAt(string body, string template, int index)
		{
			// index must lie between 0 and body.Length. InsertAt("abcd", "X", 2) gives "abXcd".
			return body.Substring(0, index) + template + body.Substring(index, body.Length - index);
		}

		private string ReplaceAt(string body, string template, int index, int length)
		{
			// ReplaceAt("abcdef", "X", 1, 3) gives "aXef".
			return body.Substring(0, index) + template + body.Substring(index + length, body.Length - index - length);
		}

		/// <summary>
		/// Create the new body text that needs to be set in Exchange based on the supplied original body and the template to insert
		/// </summary>
		/// <param name="doc">The HTML document.</param>
		/// <param name="bodyText">The original body text.</param>
		/// <param name="uri">The uri.</param>
		/// <param name="template">The template.</param>
		/// <param name="ruleSet">The ruleSet.</param>
		/// <returns>the new body text that we want to set on the meeting in exchange.</returns>
		private string CreateHtmlDocWithTemplate(HtmlDocument doc, string bodyText, string uri, string template, SkipRuleSet ruleSet)
		{
			// Only nodes under the body element count, and without one SelectSingleNode returns
			// null. The list is in document order, and skipToIndex is a position in it.
			List<HtmlNode> allNodes = doc.DocumentNode.SelectSingleNode("//body").Descendants().ToList();

			int skipToIndex = 0;
			HtmlNode delimiterNode = null;
			int skipRulesCompleted = 0;

			// When a delimiter is set and cannot be found, nothing is inserted.
			if (ruleSet.Delimiter != null)
			{
				delimiterNode = SkipUntilDelimiter(ruleSet, allNodes, ref skipToIndex);

				if (delimiterNode == null)
				{
					return string.Empty;
				}
			}

			// Rules run in order, each starting where the last one stopped. A rule that finds too
			// few matches leaves the position unchanged.
			foreach (SkipRule skipRule in ruleSet.Rules)
			{
				var ruleCompleted = RunSkipRule(skipRule, allNodes, ref skipToIndex);
				if (ruleCompleted)
				{
					skipRulesCompleted++;
				}
			}

			return InsertTemplate(bodyText, template, ruleSet, allNodes, skipToIndex, delimiterNode, skipRulesCompleted);
		}

		private string InsertTemplate(string bodyText, string template, SkipRuleSet ruleSet, List<HtmlNode> allNodes, int skipToIndex, HtmlNode delimiterNode, int skipRulesCompleted)
		{
			HtmlNode lastNode;
			// The skip position is used only when every rule counted as complete. Otherwise the
			// template goes right after the delimiter, and with no delimiter nothing is inserted.
			if (skipRulesCompleted == ruleSet.Rules.Count)
			{
				// Text and comment nodes are passed over so that the template lands before an
				// element's opening tag.
				lastNode = allNodes.Skip(skipToIndex)
					.FirstOrDefault(x => x.NodeType == HtmlNodeType.Element);
				if (lastNode != null)
				{
					return InsertAt(bodyText, template, lastNode.OuterStartIndex);
				}
			}

			if (delimiterNode != null)
			{
				// A delimiter starting at 100 with outer length 20 puts the template at 120, after
				// its closing tag.
				int insertIndex = delimiterNode.OuterStartIndex + delimiterNode.OriginalOuterLength;
				return InsertAt(bodyText, template, insertIndex);
			}

			return string.Empty;
		}

		/// <summary>
		/// Nodes matching either the CSS selector or the inner text count. The first match at or
		/// after skipToIndex wins, and the new position is the node right after it, which may be
		/// its own first child.
		/// </summary>
		private HtmlNode SkipUntilDelimiter(SkipRuleSet ruleSet, List<HtmlNode> allNodes, ref int skipToIndex)
		{
			if (ruleSet.Delimiter != null)
			{
				List<HtmlNode> matchingNodes = new List<HtmlNode>();

				if (!string.IsNullOrEmpty(ruleSet.Delimiter.CssSelector))
				{
					matchingNodes.AddRange(allNodes.QuerySelectorAll(ruleSet.Delimiter.CssSelector));
				}

				if (!string.IsNullOrEmpty(ruleSet.Delimiter.InnerText))
				{
					// Exact, case-sensitive comparison after trimming surrounding whitespace. An
					// ancestor whose whole text is the delimiter also matches.
					matchingNodes.AddRange(allNodes.Where(x => x.InnerText.Trim('\n').Trim().Equals(ruleSet.Delimiter.InnerText)));
				}

				for (int i = skipToIndex; i < allNodes.Count; i++)
				{
					var node = allNodes[i];

					if (matchingNodes.Contains(node))
					{
						skipToIndex = i + 1;
						return node;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Matches before skipToIndex are ignored. Returns true when Count matches are reached or
		/// when the rule is not required, so an optional rule that fails still counts as complete.
		/// </summary>
		private bool RunSkipRule(SkipRule skipRule, List<HtmlNode> allNodes, ref int skipToIndex)
		{
			List<HtmlNode> matches = skipRule.GetMatches(allNodes);

			int matchesFound = 0;
			bool ruleComplete = false;

			for (int i = skipToIndex; i < allNodes.Count; i++)
			{
				var node = allNodes[i];
				if (matches.Contains(node))
				{
					matchesFound++;
				}

				if (matchesFound == skipRule.Count)
				{
					// Jumps past the whole matched node and its descendants. A match at 40 with
					// outer length 30 moves to the first node starting at 70 or later, or to i + 1
					// if there is none.
					var nodeAfter = allNodes.Skip(i).FirstOrDefault(x => x.OuterStartIndex >= node.OuterStartIndex + node.OriginalOuterLength);
					if (nodeAfter != null)
						skipToIndex = allNodes.IndexOf(nodeAfter);
					else
						skipToIndex = i + 1;
					ruleComplete = true;
					break;
				}
			}

			if (ruleComplete || !skipRule.Required)
				return true;
			return false;
		}

		#endregion

	}

	/// <summary>
	/// As a struct, its default has null bodytext and both flags false, which means the body was
	/// not updated.
	/// </summary>
	public struct TemplateInsertionOutput
	{
		// The calendar invite
		public string bodytext { get; set; }
		// Will be true if .bodytext is the body the response should use
		public bool bodyupdated { get; set; }
		//Verified, example use, Google Meet, with the absence of provided HTML body media, system can not verify if it has already been inserted
		public bool verified { get; set; }
	}
}
