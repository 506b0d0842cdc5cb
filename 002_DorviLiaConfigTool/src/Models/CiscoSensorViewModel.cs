namespace DorviLia.ConfigTool.Models;

/// <summary>
/// One Cisco video system that can count people, with the room it stands in (empty when none).
/// </summary>
public class CiscoSensorViewModel
{
    public string VideoSystemId { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string IP { get; set; } = string.Empty;
    public string URI { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
}
