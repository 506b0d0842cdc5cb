/*
 * One reserved container: its instance ID, capacity weight and CPU allocation, all fixed at
 * construction; the allocation may be null.
 */
using DorviLia.FC.Library.Helpers;

namespace DorviLia.FC.GatewayLauncher;

public class ContainerReservation
{
	public ContainerReservation(string instanceId, float weight, CpuAllocation alloc)
	{
		InstanceId = instanceId;
		Weight = weight;
		Alloc = alloc;
	}

	public string InstanceId { get; }
	public float Weight { get; }
	public CpuAllocation Alloc { get; }
}
