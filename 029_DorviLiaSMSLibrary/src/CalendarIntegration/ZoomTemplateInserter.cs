/*
 * Zoom template inserter: reads its HTML template from the provider on each access and defines its
 * own skip rules.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.CalendarIntegration
{
	public class ZoomTemplateInserter : TemplateInserter
	{
		private readonly ITemplateProvider _templateProvider;

		public ZoomTemplateInserter(ILogger<ZoomTemplateInserter> logger, ITemplateProvider templateProvider) : base(logger, templateProvider)
		{
			_templateProvider = templateProvider;
		}

		public override string Template => _templateProvider.GetTemplate("zoomInsertionTemplate.html");

		/// <summary>
		/// A new rule set is built on every read; its delimiter is ten box-drawing dashes.
		/// </summary>
		public override SkipRuleSet RuleSet => new(
			new SkipRuleDelimiter(null, new string('─', 10)),
			new List<SkipRule>
			{
				new TextSkipRule("https://", TextMatching.StartsWith, 1, true),
				new CssSkipRule("br", 5, true)
			});
	}
}
