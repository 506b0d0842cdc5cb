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
		/// No delimiter and no skip rules: the template goes before the first element of the body.
		/// </summary>
		public override SkipRuleSet RuleSet => new(null, new List<SkipRule>());
	}
}
