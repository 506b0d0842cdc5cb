using DorviLia.FC.Library.Helpers;

namespace DorviLia.FC.GatewayLauncher;

/// <summary>
/// Capacity policy that uses CPU pool bookkeeping to determine capacity and manage reservations. This is 
/// used when the ContainerGatekeeper has CPU pool enabled.
/// </summary>
internal class CpuPoolCapacityPolicy : IContainerCapacityPolicy
{
	private readonly CpuPool _cpuPool;
	public CpuPoolCapacityPolicy(CpuPool cpuPool)
	{
		_cpuPool = cpuPool;
	}

	public bool TryReserve(string requestedInstanceId, bool isDual, out ContainerReservation reservation)
	{
		// When using CPU pool, allocate CPUs and generate a unique instance id to avoid docker conflicts
		if (!_cpuPool.TryGet(isDual, out var alloc))
		{
			reservation = null;
			return false;
		}

		// Requested "abc" with CpuSet "2,3" gives "abc-cpu2_3". Commas become underscores, and
		// each CPU set yields a distinct id.
		var uniqueInstanceId = requestedInstanceId + "-cpu" + alloc.CpuSet.Replace(",", "_");
		// Weight stays 0 because capacity here comes from the pool, not from summed weights.
		reservation = new ContainerReservation(uniqueInstanceId, 0, alloc);
		return true;
	}

	public bool HasCapacity(bool isDual)
	{
		return _cpuPool.hasCapacityForCall(isDual);
	}

	public ContainerReservation CreateReservationFromObservedContainer(string instanceId)
	{
		// Failure still returns a reservation, but with a null Alloc.
		if (!_cpuPool.TryParseCpuAllocationAndAdd(instanceId, out var alloc))
		{
			// If we can't parse the allocation, we'll still include the container in the cache 
			// (just a bit of temporary "soft" weight inaccuracy)
			return new ContainerReservation(instanceId, 0, null);
		}

		return new ContainerReservation(instanceId, 0, alloc);
	}

	public void Release(ContainerReservation reservation)
	{
		// A null reservation, or one with an unparsed Alloc, passes null to the pool.
		_cpuPool.Release(reservation?.Alloc);
	}
}
