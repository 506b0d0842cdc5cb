/*
 * Declares a join matching rule's settable fields: rule type, matching and replace values,
 * priority, and which invitations it applies to.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching;

namespace DorviLia.Appliance.Core.Library.Models.Join;
public interface JoinMatchingRuleInterface
{
    MatchingruleEnum matchingRuleType { get; set; }
    string coreMatchingType { get; set; }
    string matchingValue { get; set; }
    string replaceValue { get; set; }
    int matchingRulePriority { get; set; }
    RuleappliestoEnum matchingRuleAppliesToEnum { get; set; }
}
