/*
 * Controls Podman containers using Docker.DotNet model types: listing, starting, stopping,
 * killing, removing, pruning images, and running a gateway container from run arguments.
 */
using Docker.DotNet.Models;

namespace DorviLia.FC.Library.Apis.Podmanapi;

public interface IPodmanapiClient
{
    Task RemoveContainer(string containerId, bool force = false, System.Threading.CancellationToken cancellationToken = default);
    Task PodmanImagePrune();
    /// <summary>
    /// This is the one synchronous member; it returns the create response directly.
    /// </summary>
    CreateContainerResponse RunGatewayContainer(GatewayRunArgs gatewayRunArgs);
    /// <summary>
    /// The list calls default maxToFetch to 25 when no value is given.
    /// </summary>
    Task<List<PodmanapiContainerInfo>> GetAllRunningContainers(int maxToFetch = 25);
    Task<List<PodmanapiContainerInfo>> GetAllContainers(int maxToFetch = 25);
    Task<List<PodmanapiContainerInfo>> GetRunningMediaContainers(int maxToFetch = 25);
    Task<bool> StartContainer(string containerId);
    Task<bool> StartExistingContainerByImageName(string imageName);
    Task<bool> StopContainer(string containerId, TimeSpan? waitBeforeKilling = null, System.Threading.CancellationToken cancellationtoken = default);
    Task KillContainer(string containerId, System.Threading.CancellationToken cancellationToken = default);
}
