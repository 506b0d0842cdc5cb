/*
 * Describes device features as an id, label, icon and predicate, and filters a fixed list by
 * testing each predicate against a device view model. The click-to-join cases need dial option "1"
 * or "4" and dial-out needs "2", so a device matches at most one.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.BlazorComponentLibrary.Icons;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.VideoSystems;

public sealed record DeviceFeatureDefinition(
    string Id,
    string Label,
    ISvgIcon Icon,
    Func<VideoSystemViewModel, bool> AppliesTo
);

public static class DeviceFeatureCatalog
{
    /// <summary>
    /// Where is deferred, so the predicates run again each time the result is enumerated.
    /// </summary>
    public static IEnumerable<DeviceFeatureDefinition> GetFeatures(VideoSystemViewModel device) =>
        Definitions.Where(feature => feature.AppliesTo(device));

    private static readonly DeviceFeatureDefinition[] Definitions =
    [
        new(
            "click-to-join",
            "Click to JOIN",
            SkyIcon.Obtp,
            device =>
                (device.Type == "1" && device.DialOption == "1")
                || (device.Type == "2" && device.DialOption == "4")
        ),
        new("dial-out", "Dial out", SkyIcon.DialOut, device => device.DialOption == "2"),
    ];
}
