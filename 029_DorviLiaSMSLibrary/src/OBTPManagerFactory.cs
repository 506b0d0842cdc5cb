/*
 * Picks, from all injected endpoint managers, the one whose supported types include the endpoint's
 * type.
 */
using Microsoft.Extensions.Logging;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.SMS.Library
{
    public class OBTPManagerFactory : IOBTPManagerFactory
    {

        private IEnumerable<IOBTPEndpointManager> obtpEndpointManagers;

        public OBTPManagerFactory(IEnumerable<IOBTPEndpointManager> obtpEndpointManagers)
        {
            this.obtpEndpointManagers = obtpEndpointManagers;
        }
        
        public IOBTPEndpointManager GetObtpEndpointManager(EndpointHardware endpoint)
        {
            // SingleOrDefault returns null when no manager matches and throws
            // InvalidOperationException when two or more do.
            return obtpEndpointManagers.SingleOrDefault(x => x.GetSupportedEndpointTypes().Contains(endpoint.EndpointType))!;
        }
    }
}
