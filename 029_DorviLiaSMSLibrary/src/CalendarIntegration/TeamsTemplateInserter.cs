using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.CalendarIntegration
{
	public class TeamsTemplateInserter : TemplateInserter
	{
		private readonly ITemplateProvider _templateProvider;

		public TeamsTemplateInserter(ILogger<TeamsTemplateInserter> logger, ITemplateProvider templateProvider) : base(logger, templateProvider)
		{
			_templateProvider = templateProvider;
		}

		/// <summary>
		/// Read from the provider on every access of Template.
		/// </summary>
		public override string Template => _templateProvider.GetTemplate("teamsInsertionTemplate.html");

		/// <summary>
		/// The Teams meeting block opens and closes with a line of underscores. The template goes
		/// after the closing line, or right after the opening line when there is no closing one.
		/// </summary>
		public override SkipRuleSet RuleSet => new(
			new SkipRuleDelimiter(null, new string('_', 80)),
			new List<SkipRule>
			{
				new TextSkipRule(new string('_', 80), TextMatching.Equals, 1, true)
			});
	}
}
