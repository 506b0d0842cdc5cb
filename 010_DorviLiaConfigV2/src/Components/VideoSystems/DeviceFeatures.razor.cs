/*
 * Shows a device's features as a wrapping row of large icons, one for each entry that
 * DeviceFeatureCatalog.GetFeatures returns for the Device parameter. Each icon carries the
 * feature's label as its accessible name and hover tooltip, and its id in a data attribute.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.VideoSystems;

[Authorize(Policy = "ConfigAccess")]
public class DeviceFeatures : ComponentBase
{
    /// <summary>
    /// Read on every render, since the feature list is fetched afresh from the catalogue each time
    /// rather than cached.
    /// </summary>
    [Parameter, EditorRequired] public VideoSystemViewModel Device { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "k-d-flex k-flex-wrap k-align-items-center k-gap-2");

        foreach (var feature in DeviceFeatureCatalog.GetFeatures(Device))
        {
            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "k-d-inline-flex k-align-items-center");
            __builder.AddAttribute(4, "data-feature", feature.Id);
            __builder.AddAttribute(5, "role", "img");
            __builder.AddAttribute(6, "aria-label", feature.Label);
            __builder.AddAttribute(7, "title", feature.Label);
            // Keys each span by feature id so re-renders match spans by id instead of position;
            // ids must differ between listed features, as Blazor rejects duplicate sibling keys.
            __builder.SetKey(feature.Id);
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikSvgIcon>(8);
            __builder.AddComponentParameter(9, "Icon", (Telerik.SvgIcons.ISvgIcon)feature.Icon);
            __builder.AddComponentParameter(10, "Size", "lg");
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
