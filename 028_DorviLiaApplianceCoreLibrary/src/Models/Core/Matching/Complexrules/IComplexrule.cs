namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

/// <summary>
/// Fills the given MatchingresultItem in place instead of returning a new one.
/// </summary>
public interface IComplexrule
{
	/// <summary>
	/// Should close the complex match and set meeting info and notes in MatchingresultItem
	/// </summary>
	void ExtractData(MatchingresultItem match, Matchinginput input);
}
