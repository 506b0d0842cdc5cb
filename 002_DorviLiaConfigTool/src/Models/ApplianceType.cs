namespace DorviLia.ConfigTool.Models;

/// <summary>
/// The appliance type (an ApplianceTypeEnum number) requested for one machine.
/// </summary>
public class ApplianceType
{
    public string Id { get; set; } = string.Empty;
    public int Type { get; set; }
}
