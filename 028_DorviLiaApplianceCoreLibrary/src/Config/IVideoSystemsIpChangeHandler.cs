/*
 * A callback contract that receives a list of VideoSystemViewModel objects and returns a bool.
 */
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.Appliance.Core.Library.Config
{
    public interface IVideoSystemsIpChangeHandler
    {
        bool Changed(List<VideoSystemViewModel> videosystems);
    }
}
