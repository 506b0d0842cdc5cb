using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConferenceControl.Models.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    /// <summary>
    /// Handles changes of the video systems configuration.
    /// 
    /// <see cref="EndpointsConfigChangeHandler"/> will find all the configured endpoints of type <see cref="ConferenceControl.CoreBridge.CoreDBbridge.Models.CoreEndpointResponse"/> and match them by unique id to 
    /// <see cref="VideoSystemViewModel"/>. The process will update the IP addresses in <see cref="ConferenceControl.CoreBridge.CoreDBbridge.Models.CoreEndpointResponse"/>.
    /// </summary>
    public class EndpointsConfigChangeHandler : IVideoSystemsIpChangeHandler
    {
        Config Config;
        public EndpointsConfigChangeHandler(Config config)
        {
            this.Config = config;
        }
        public bool Changed(List<VideoSystemViewModel> videoSystems)
        {
            RefreshEndpointsData(videoSystems);
            // The change is always reported as handled.
            return true;
        }
        public void RefreshEndpointsData(List<VideoSystemViewModel> videoSystems)
        {
            if (Config == null)
            {
                return;
            }
            foreach (var ep in Config.CoreDBvideoEndpoints["endpoints"])
            {
                // Equals is called on the video system's id, so a null UniqueId there throws, and
                // when ids repeat only the first match is used.
                VideoSystemViewModel vs = videoSystems.FirstOrDefault(e => e.UniqueId.Equals(ep.UniqueId));
                // A missing or empty address keeps the endpoint's current IP instead of clearing
                // it.
                if (vs != null && !string.IsNullOrEmpty(vs.IPAddress))
                {
                    ep.IpAddress = vs.IPAddress;
                }
            }
        }
    }

}
