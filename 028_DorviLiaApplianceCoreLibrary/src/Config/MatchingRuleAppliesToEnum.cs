/*
 * Scopes a matching rule to internal, external or all invitations. Values are 0 to 2, and each
 * Description text equals its member name.
 */
using System.ComponentModel;

namespace DorviLia.Appliance.Core.Library.Config
{
    public enum MatchingRuleAppliesToEnum
    {
        [Description("Internal_invitations")]
        Internal_invitations,

        [Description("External_invitations")]
        External_invitations,

        [Description("All_invitations")]
        All_invitations
    }
}
