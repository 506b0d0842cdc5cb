/*
 * Contract for reserving and releasing container capacity, where isDual selects the kind of
 * request.
 */
namespace DorviLia.FC.GatewayLauncher;

public interface IContainerCapacityPolicy
{
    bool TryReserve(string requestedInstanceId, bool isDual, out ContainerReservation reservation);

    bool HasCapacity(bool isDual);

    ContainerReservation CreateReservationFromObservedContainer(string instanceId);

    void Release(ContainerReservation reservation);
}
