/*
 * Result of a test-all run: the video systems list plus a log text.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Config.Library.Models;

public class ConnectionTestAllResponse
{
    public List<VideoSystemVM> videoSystems { get; set; }
    public string log { get; set; }
}
