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
		/// The template goes after the "Join Skype Meeting" link and the line break that follows
		/// it; without the break, right after the link.
		/// </summary>
		public override SkipRuleSet RuleSet => new(
			new SkipRuleDelimiter(null, "Join Skype Meeting"),
			new List<SkipRule>
			{
				new CssSkipRule("br", 1, true)
			});
	}
}
