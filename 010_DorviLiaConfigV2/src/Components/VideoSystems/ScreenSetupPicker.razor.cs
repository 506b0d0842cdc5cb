/*
 * Dropdown for choosing a DualScreenOptions screen layout, with two-way binding through Value and
 * ValueChanged. Each option pairs an enum value with a display title, and the list order sets the
 * order shown.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConfigV2.Utils;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.VideoSystems;

[Authorize(Policy = "ConfigAccess")]
public class ScreenSetupPicker : ComponentBase
{
    /// <summary>
    /// Defaults to SingleScreen when the parent binds nothing.
    /// </summary>
    [Parameter]
    public DualScreenOptions Value { get; set; } = DualScreenOptions.SingleScreen;

    [Parameter]
    public EventCallback<DualScreenOptions> ValueChanged { get; set; }

    /// <summary>
    /// Built once per component instance; the list order puts Dual Screen Plus before Dual Screen
    /// in the popup.
    /// </summary>
    private readonly IEnumerable<DropdownOptions<DualScreenOptions, string>> ScreenSetupOptions = new List<DropdownOptions<DualScreenOptions, string>>()
    {
        new DropdownOptions<DualScreenOptions, string>(DualScreenOptions.SingleScreen, "Single Screen"),
        new DropdownOptions<DualScreenOptions, string>(DualScreenOptions.DualScreenPlus, "Dual Screen Plus"),
        new DropdownOptions<DualScreenOptions, string>(DualScreenOptions.DualScreen, "Dual Screen"),
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikDropDownList<DropdownOptions<DualScreenOptions, string>, DualScreenOptions>>(0);
        __builder.AddComponentParameter(1, "Data", ScreenSetupOptions);
        __builder.AddComponentParameter(2, "Value", Value);
        __builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<DualScreenOptions>(this, OnValueChanged));
        __builder.AddComponentParameter(4, "ValueExpression", (Expression<Func<DualScreenOptions>>)(() => Value));
        // Title is shown, and Id, the DualScreenOptions value, is what gets bound.
        __builder.AddComponentParameter(5, "TextField", "Title");
        __builder.AddComponentParameter(6, "ValueField", "Id");
        __builder.AddComponentParameter(7, "Width", "100%");
        // Auto height sizes the popup to its three entries instead of a fixed height.
        __builder.AddAttribute(8, "DropDownListSettings", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DropDownListPopupSettings>(9);
            __builder2.AddComponentParameter(10, "Height", "auto");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Sets the local Value first so the dropdown keeps the choice even when the parent does not
    /// bind ValueChanged, then passes the new option up.
    /// </summary>
    async Task OnValueChanged(DualScreenOptions value)
    {
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }
}
