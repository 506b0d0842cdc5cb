namespace DorviLia.FC.GatewayLauncher;

/// <summary>
/// Capacity policy that enforces a maximum number of simultaneous calls, e.g., when CPU pool is not being used. 
/// This is a soft limit that just limits the number of containers from being launched, rather than a hard 
/// cap on the number of calls that can be in progress at any given time.
/// </summary>
internal class MaxCallsCapacityPolicy : IContainerCapacityPolicy
{
	private readonly int _maxSimultaneousCalls;
	private readonly float _dualScreenWeight;
	private readonly List<ContainerGatekeeper.MediacontainerInfo> _containerCache;
	public MaxCallsCapacityPolicy(
		int maxSimultaneousCalls,
		float dualScreenWeight,
		List<ContainerGatekeeper.MediacontainerInfo> containerCache)
	{
		_maxSimultaneousCalls = maxSimultaneousCalls;
		_dualScreenWeight = dualScreenWeight;
		_containerCache = containerCache;
	}

	public bool TryReserve(string requestedInstanceId, bool isDual, out ContainerReservation reservation)
	{
		var weight = isDual ? _dualScreenWeight : 1f;

		if (!HasCapacityForWeight(weight))
		{
			reservation = null;
			return false;
		}

		// Reserving does not add to _containerCache; capacity counts only containers already in
		// that list.
		reservation = new ContainerReservation(requestedInstanceId, weight, null);
		return true;
	}

	public bool HasCapacity(bool isDual)
	{
		var weight = isDual ? _dualScreenWeight : 1f;
		return HasCapacityForWeight(weight);
	}

	public ContainerReservation CreateReservationFromObservedContainer(string instanceId)
	{
		// Observed containers get the dual weight only when the id ends in "dual".
		var weight = instanceId.EndsWith("dual") ? _dualScreenWeight : 1f;
		return new ContainerReservation(instanceId, weight, null);
	}

	/// <summary>
	/// Weight lives in the cache entries, so there is nothing to free here.
	/// </summary>
	public void Release(ContainerReservation reservation)
	{
		// no-op
	}

	private bool HasCapacityForWeight(float weight)
	{
		// Example: max 4, dual weight 1.5, and a cache with two single containers and one dual
		// gives 3.5. A new single makes 4.5 and is refused. Reaching exactly the max is allowed.
		var currentWeightSum = _containerCache.Sum(x => x.Weight);
		return currentWeightSum + weight <= _maxSimultaneousCalls;
	}
}
