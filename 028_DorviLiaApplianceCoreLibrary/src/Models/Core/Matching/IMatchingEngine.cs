/*
 * Declares matching free text to a single matching result item.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core.Matching;

public interface IMatchingEngine
{
    MatchingresultItem MatchFromText(string text);
}
