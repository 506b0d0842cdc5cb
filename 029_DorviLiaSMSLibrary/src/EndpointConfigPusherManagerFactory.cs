/*
 * Picks the push manager for a video system by asking each injected manager which endpoint types
 * it supports. SingleOrDefault returns null when no manager matches, and throws when more than one
 * does.
 */
using System.Collections.Generic;
using System.Linq;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
    public class EndpointConfigPusherManagerFactory : IEndpointConfigPusherManagerFactory
    {
        private readonly IEnumerable<IEndpointSettingsPushManager> endpointSettingsPushManagers;

        public EndpointConfigPusherManagerFactory(IEnumerable<IEndpointSettingsPushManager> endpointConfigPushManagers)
        {
            endpointSettingsPushManagers = endpointConfigPushManagers;
        }

        public IEndpointSettingsPushManager GetEndpointConfigPushManager(EndpointHardware videoSystem)
        {
            return endpointSettingsPushManagers.SingleOrDefault(x => x.GetSupportedEndpointTypes().Contains(videoSystem.EndpointType));
        }
    }
}
