/*
 * Numbers the categories a matching rule can belong to, zero to three.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core.Matching;

public enum MatchingrulecategoryEnum
{
    InternalSynergyRules = 0,
    VmrRules = 1,
    CustomerRules = 2,
    InternalJoinRules = 3
}
