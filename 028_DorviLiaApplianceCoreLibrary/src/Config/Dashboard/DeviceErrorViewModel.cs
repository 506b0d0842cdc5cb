/*
 * Describes a device's current error for display, with a failure count and error time.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard;

public class DeviceErrorViewModel
{
    public string? Name { get; set; }

    public string? ErrorType { get; set; }

    public int ConsecutiveFailures { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTime ErrorTime { get; set; }
}
