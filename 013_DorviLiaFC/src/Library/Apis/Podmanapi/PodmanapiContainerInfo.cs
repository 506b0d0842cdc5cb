using Docker.DotNet.Models;

namespace DorviLia.FC.Library.Apis.Podmanapi;

/// <summary>
/// One container from the Podman list, with the two tests the gateway launcher filters on.
/// </summary>
public class PodmanapiContainerInfo
{
	/// <summary>
	/// Gateway containers run the dorvilia_bubbagateway image, with or without a registry and tag.
	/// </summary>
	private const string _gatewayImageName = "dorvilia_bubbagateway";

	public PodmanapiContainerInfo(ContainerListResponse containerresponse)
	{
		Containerresponse = containerresponse;
	}

	public ContainerListResponse Containerresponse { get; }

	public IList<string> Names => Containerresponse.Names;

	public bool IsGatewayContainer => Containerresponse.Image?.Contains(_gatewayImageName) == true;

	public bool IsRunning => string.Equals(Containerresponse.State, "running", StringComparison.OrdinalIgnoreCase);
}
