/*
 * Holds a list of TeamsUser entries, empty by default rather than null.
 */
namespace DorviLia.lorravoadapter.Models;

using System.Collections.Generic;

public class AdditionalRawData
{
    public List<TeamsUser> TeamsUsers { get; set; } = [];
}
