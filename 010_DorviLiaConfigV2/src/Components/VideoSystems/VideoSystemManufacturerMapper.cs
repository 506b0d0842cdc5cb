/*
 * Picks a default endpoint type from a manufacturer code; null and any code other than "1" or "2"
 * fall back to Zoom.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigV2.Components.VideoSystems;

public static class VideoSystemManufacturerMapper
{
    public static EndpointTypes GetDefaultEndpointType(string? manufacturer) => manufacturer switch
    {
        "1" => EndpointTypes.TeamsRoom,
        "2" => EndpointTypes.WebexRoom,
        _ => EndpointTypes.Zoom
    };
}
