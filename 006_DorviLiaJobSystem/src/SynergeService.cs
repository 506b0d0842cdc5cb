/*
 * Describes one service entry: its unit name, display name, group and default sort position.
 */
namespace DorviLia.JobSystem;

public class SynergeService
{
    public string ActualName { get; init; }
    
    public string CommonName { get; set; }
    public ServiceGroups ServiceGroup { get; init; }

    public int DefaultServiceSortOrder { get; set; }
}
