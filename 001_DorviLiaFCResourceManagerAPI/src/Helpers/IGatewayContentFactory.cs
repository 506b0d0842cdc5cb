/*
 * Declares an asynchronous contract that builds a CreateGatewayContent from a
 * GatewayContentFactoryInput, so callers depend on the interface rather than a concrete builder.
 */
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.FC.ResourceManagerAPI.Models;

namespace DorviLia.FC.ResourceManagerAPI.Helpers
{
    public interface IGatewayContentFactory
    {
        Task<CreateGatewayContent> CreateAsync(GatewayContentFactoryInput input);
    }
}
