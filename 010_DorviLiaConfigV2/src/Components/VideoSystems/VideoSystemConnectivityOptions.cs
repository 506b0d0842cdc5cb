/*
 * Builds the connectivity choices for a manufacturer code and endpoint type in a fixed order.
 * Click-to-join comes first when eligible, then dial-out unless the endpoint is a Teams PC, and
 * NONE always last. For example, manufacturer "2" with WebexRoom yields all three, while TeamsPC
 * yields only NONE because it never qualifies for click-to-join.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigV2.Components.VideoSystems;

public static class VideoSystemConnectivityOptions
{
    public static List<KeyValuePair<VideoSystemConnectivityType, string>> GetOptions(string manufacturer, EndpointTypes endpointType)
    {
        // A new list is built on each call, so callers may change it freely.
        var items = new List<KeyValuePair<VideoSystemConnectivityType, string>>();

        // Click to JOIN is available for Teams/Webex room systems
        bool showClickToJoin = (manufacturer == "1" &&
                                (endpointType == EndpointTypes.TeamsRoom ||
                                 endpointType == EndpointTypes.TeamsMTR)) ||
                               (manufacturer == "2" &&
                                endpointType == EndpointTypes.WebexRoom);

        if (showClickToJoin)
        {
            items.Add(new(VideoSystemConnectivityType.ClickToJoin, "Click to JOIN"));
        }

        // Dial-out not supported for Teams PC endpoints
        if (endpointType != EndpointTypes.TeamsPC)
        {
            items.Add(new(VideoSystemConnectivityType.DialOut, "Dial-out"));
        }

        items.Add(new(VideoSystemConnectivityType.None, "NONE"));

        return items;
    }
}
