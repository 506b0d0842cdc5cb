/*
 * Numbers whether a rule applies to internal, external or all invitations, each with a matching
 * Description string.
 */
using System.ComponentModel;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching;

public enum RuleappliestoEnum
{
    [Description("Internal_invitations")]
    Internal_invitations = 0,
    [Description("External_invitations")]
    External_invitations = 1,
    [Description("All_invitations")]
    All_invitations = 2
}
