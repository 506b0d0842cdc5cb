/*
 * Declares a client that runs a gateway under an instance id with CPU limits, and builds media
 * container instance ids from call details.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.FC.Library.Helpers;

namespace DorviLia.FC.Library.Models;

public interface IBubbaBrokerClient
{
    Task<int> RunBubbaGateway(CreateGatewayContent gatewayContent, string instanceId, float gatewayCpuCap, CpuAllocation alloc);
    string CreateInstanceIdForMediaContainer(string toUri, string gatewaycallActivityId, bool dualScreen);
}
