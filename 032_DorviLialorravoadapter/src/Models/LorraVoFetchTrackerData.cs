/*
 * One row of synergyevents.fetchtracker; Fetch reads only lastreadyid and lastrawid from it.
 */
namespace DorviLia.lorravoadapter.Models;

public class LorraVoFetchTrackerData
{
    public long id { get; set; }
    public string application { get; set; }
    public long lastreadyid { get; set; }
    public long lastrawid { get; set; }
}
