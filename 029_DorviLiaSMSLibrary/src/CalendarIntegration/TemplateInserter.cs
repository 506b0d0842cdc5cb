using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library.CalendarIntegration
{
    /// <summary>
    /// Base class returns null for both Template and RuleSet unless a subclass overrides them.
    /// </summary>
    public class TemplateInserter
    {
        public virtual string Template { get; }
        public virtual SkipRuleSet RuleSet { get; }

        private readonly ITemplateProvider templateProvider;

        public TemplateInserter(ILogger<TemplateInserter> logger, ITemplateProvider templateProvider)
        {
            this.templateProvider = templateProvider;
        }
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
