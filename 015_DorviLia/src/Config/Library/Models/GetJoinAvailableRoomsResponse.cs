/*
 * Calendar group response types: GetCalendarGroupsResponse exposes its job's JSON result as a list
 * of CalendarGroup, and CalendarGroupList pairs a name with JoinAvailableRoom entries.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;

namespace DorviLia.Config.Library.Models;

public class GetCalendarGroupsResponse : JobResponse
{
    /// <summary>
    /// Null when there is no job or its result is null or empty; otherwise the JSON is parsed again
    /// on every read.
    /// </summary>
    public List<CalendarGroup> Groups
    {
        get
        {
            if (Job == null || string.IsNullOrEmpty(Job.JobResult))
            {
                return null;
            }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<CalendarGroup>>(Job.JobResult);
        }
    }
}

public class CalendarGroupList
{
    public string Name { get; set; }
    public List<JoinAvailableRoom> Rooms { get; set; }
}

public class CalendarGroup
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Type { get; set; }
}
