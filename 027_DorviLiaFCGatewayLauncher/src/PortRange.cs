namespace DorviLia.FC.GatewayLauncher;

public class PortRange
{
	public int minPort { get; set; }
	public int maxPort { get; set; }
	public DateTime TimeOfAllocating { get; set; }

	/// <summary>
	/// Representation of a port range 
	/// </summary>
	public PortRange(int min, int max)
	{
		minPort = min;
		maxPort = max;
		// UTC time is taken at construction, not when the range is first used.
		TimeOfAllocating = DateTime.UtcNow;
	}
}
