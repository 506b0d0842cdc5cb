/*
 * Lists matching rule kinds with implicit values 0 to 7 in declaration order. Each member carries
 * a DescriptionAttribute whose text is identical to the member name.
 */
using System.ComponentModel;

namespace DorviLia.Appliance.Core.Library.Config
{
    public enum MatchingRuleTypeEnum
    {
        //Matching rule builder
        [Description("Skype_URI_in_Headers")]
        Skype_URI_in_Headers,

        [Description("Skype_URI_in_Body")]
        Skype_URI_in_Body,

        [Description("Regex_Rule")]
        Regex_Rule,

        [Description("Teams_URI_in_Headers")]
        Teams_URI_in_Headers,

        [Description("Teams_URI_in_Body")]
        Teams_URI_in_Body,

        [Description("Hangout_Meet")]
        Hangout_Meet,

        /// <summary>
        /// Values come from position, so adding a member anywhere but the end shifts the numbers of
        /// all later members.
        /// </summary>
        [Description("Skype_URI_in_Body_Limited")]
        Skype_URI_in_Body_Limited,

        [Description("Teams_URI_in_Body_Limited")]
        Teams_URI_in_Body_Limited,
    }
}
