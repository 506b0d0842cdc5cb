/*
 * Holds a list of Teams users, which starts empty rather than null.
 */
namespace DorviLia.lorravo.Models;

public class AdditionalRawData
{
    public List<TeamsUser> TeamsUsers{ get; set; } = new List<TeamsUser>();
}
