/*
 * Picks the registered status manager that handles a given endpoint type and runs one-time
 * initialisation for a list of types. Both lookups use the same rule: a manager is chosen when its
 * supported-type list contains the requested type.
 */
using DorviLia.SMS.Library.Models;
using System.Runtime.CompilerServices;

namespace DorviLia.SMS.Library
{
    public class EndpointStatusManagerFactory : IEndpointStatusManagerFactory
    {

        private IEnumerable<IEndpointStatusManager> endpointStatusManagers;

        public EndpointStatusManagerFactory(IEnumerable<IEndpointStatusManager> endpointStatusManagers)
        {
            this.endpointStatusManagers = endpointStatusManagers;
        }

        public IEndpointStatusManager GetEndpointStatusManager(EndpointHardware endpoint)
        {
            // SingleOrDefault gives null when no manager claims the type and throws when two or
            // more do, so each type must belong to at most one manager.
            return endpointStatusManagers.SingleOrDefault(x => x.GetSupportedEndpointTypes().Contains(endpoint.EndpointType));
        }

        public IEndpointStatusManager GetEndpointStatusManager(EndpointType endpointType)
        {
            return endpointStatusManagers.SingleOrDefault(x => x.GetSupportedEndpointTypes().Contains(endpointType));
        }

        public async Task InitialiseManagers(List<EndpointType> endpointTypes, CancellationToken cancellationToken = default)
        {
            foreach (var endpointType in endpointTypes)
            {
                // Managers are initialised one after another in list order. A type that appears
                // twice initialises its manager twice.
                await endpointStatusManagers.SingleOrDefault(x => x.GetSupportedEndpointTypes().Contains(endpointType)).Initialise(cancellationToken);
            }
        }
    }
}
