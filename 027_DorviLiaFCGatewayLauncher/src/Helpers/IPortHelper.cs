/*
 * Abstracts the lookup of ports currently in use on the machine.
 */
namespace DorviLia.FC.GatewayLauncher.Helpers;

public interface IPortHelper
{
    Task<List<int>> GetUsedPorts();
}
