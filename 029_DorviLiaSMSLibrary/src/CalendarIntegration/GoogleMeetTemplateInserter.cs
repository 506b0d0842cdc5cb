/*
 * Supplies the Google Meet insertion template and the skip rules that the inherited
 * TemplateInserter logic uses to decide where in an event body the join block goes.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.CalendarIntegration
{
    public class GoogleMeetTemplateInserter : TemplateInserter
    {
        private readonly ITemplateProvider _templateProvider;

        public GoogleMeetTemplateInserter(ILogger<GoogleMeetTemplateInserter> logger, ITemplateProvider templateProvider) : base(logger, templateProvider)
        {
            _templateProvider = templateProvider;
        }

        public override string Template => _templateProvider.GetTemplate("googleMeetInsertionTemplate.html");

        /// <summary>
        /// A new rule set is built each time this property is read.
        /// </summary>
        public override SkipRuleSet RuleSet => new SkipRuleSet(new SkipRuleDelimiter(".main-container-inner", null), new List<SkipRule>
        {
            new CssSkipRule(".primary-button", 1, true),
            new CssSkipRule("tr", 1, true)
        });
    }
}
