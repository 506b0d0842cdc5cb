/*
 * Saves a sequence of video system view models as Connect devices.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigV2.Helpers;

public interface IConnectDevicesSaver
{
    Task Save(IEnumerable<VideoSystemVM> videoSystems);
}
