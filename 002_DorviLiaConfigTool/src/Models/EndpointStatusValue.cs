/*
 * One named status value of a video system and when it was last updated. Strings default empty.
 */
namespace DorviLia.ConfigTool.Models;

/// <summary>
/// One row of synergyjoin.endpointstatusvalues.
/// </summary>
public class EndpointStatusValue
{
    public string VideoSystemId { get; set; } = string.Empty;
    public string StatusName { get; set; } = string.Empty;
    public string StatusValue { get; set; } = string.Empty;
    public DateTime DateUpdated { get; set; }
}
