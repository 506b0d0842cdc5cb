/*
 * Descriptive fields for one video system; every string starts empty rather than null, and both
 * capability flags start false.
 */
namespace DorviLia.Config.Library.Models;

public class CiscoSystemInformation
{
    public string ProductId { get; set; } = string.Empty;

    public string ProductType { get; set; } = string.Empty;

    public string SerialNumber { get; set; } = string.Empty;

    public string SoftwareVersion { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string URI { get; set; } = string.Empty;

    public bool HasPeopleCountSensor { get; set; } = false;

    public bool HasHttpFeedbackSlots { get; set; } = false;
}
