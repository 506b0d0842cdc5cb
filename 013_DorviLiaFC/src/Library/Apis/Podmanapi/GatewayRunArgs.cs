/*
 * Carries the settings that RunGatewayContainer needs to create, fill and start one gateway
 * container.
 */
namespace DorviLia.FC.Library.Apis.Podmanapi;

public class GatewayRunArgs
{
    public string InstanceName { get; set; }
    public List<string> VolumesToMount { get; set; }
    public string EnvironmentVariableFile { get; set; }
    public Dictionary<string, byte[]> FilesToCreate { get; set; }
    public float Cpus;
    public string CpuSet { get; set; }
}
