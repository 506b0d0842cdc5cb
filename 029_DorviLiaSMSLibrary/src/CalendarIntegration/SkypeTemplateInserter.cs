using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.CalendarIntegration
{
	public class SkypeTemplateInserter : TemplateInserter
	{
		private readonly ITemplateProvider _templateProvider;

		public SkypeTemplateInserter(ILogger<SkypeTemplateInserter> logger, ITemplateProvider templateProvider) : base(logger, templateProvider)
		{
			_templateProvider = templateProvider;
		}

		/// <summary>
		/// Read from the provider on every access of Template.
		/// </summary>
		public override string Template => _templateProvider.GetTemplate("skypeInsertionTemplate.html");

		/// <summary>
		/// No delimiter and no skip rules: the template goes before the first element of the body.
		/// </summary>
		public override SkipRuleSet RuleSet => new(null, new List<SkipRule>());
	}
}
