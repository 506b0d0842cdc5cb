/*
 * Passes its class name and logger to the base rule and leaves ExtractRemainingData empty, so it
 * adds no meeting fields to a match.
 */
using DorviLia.Appliance.Core.Library.Helpers.Text;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

public class DorviliaComplexrule: ComplexruleBase, IComplexrule
{
    public DorviliaComplexrule(ILogger<DorviliaComplexrule> logger) : base (nameof(DorviliaComplexrule), logger)
    {
    }

    protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
    {
    }
}
