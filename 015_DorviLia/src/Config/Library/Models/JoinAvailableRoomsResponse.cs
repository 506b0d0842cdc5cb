/*
 * Room list response: the job's JSON result becomes named lists of JoinAvailableRoom entries.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;

namespace DorviLia.Config.Library.Models;

public class JoinAvailableRoomsResponse : JobResponse
{
    /// <summary>
    /// Null without a job or with an empty result; each read parses the JSON again and returns a
    /// new list.
    /// </summary>
    public List<JoinAvailableRoomLists> RoomLists
    {
        get
        {
            if (Job == null || string.IsNullOrEmpty(Job.JobResult))
                return null;
            
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<JoinAvailableRoomLists>>(Job.JobResult);            
        }
    }
}

public class JoinAvailableRoomLists
{
    public string Name { get; set; }

    public List<JoinAvailableRoom> Rooms { get; set; }
}
