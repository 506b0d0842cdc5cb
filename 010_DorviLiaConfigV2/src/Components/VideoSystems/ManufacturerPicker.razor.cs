/*
 * Dropdown for choosing the video system type code, "1" or "2", showing each code's display name
 * from VideoSystemViewModel.ToVideoSystemTypesName. It supports two-way binding through Value and
 * ValueChanged.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConfigV2.Utils;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.VideoSystems;

[Authorize(Policy = "ConfigAccess")]
public class ManufacturerPicker : ComponentBase
{
    /// <summary>
    /// Defaults to "1", the first option, when the parent binds nothing.
    /// </summary>
    [Parameter] public string Value { get; set; } = "1";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Rebuilt on each read, pairing each code with its display name.
    /// </summary>
    IEnumerable<KeyValuePair<string, string>> ManufacturerOptions =>
    [
        new KeyValuePair<string, string>("1", VideoSystemViewModel.ToVideoSystemTypesName("1")),
        new KeyValuePair<string, string>("2", VideoSystemViewModel.ToVideoSystemTypesName("2"))
    ];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikDropDownList<KeyValuePair<string, string>, string>>(0);
        __builder.AddComponentParameter(1, "Data", ManufacturerOptions);
        __builder.AddComponentParameter(2, "Value", Value);
        __builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChanged));
        __builder.AddComponentParameter(4, "ValueExpression", (Expression<Func<string>>)(() => Value));
        // The pair's Value, the display name, is shown, while its Key, the code, is what gets
        // bound.
        __builder.AddComponentParameter(5, "TextField", "Value");
        __builder.AddComponentParameter(6, "ValueField", "Key");
        __builder.AddComponentParameter(7, "Width", "100%");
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
    /// bind ValueChanged, then passes the code up.
    /// </summary>
    async Task OnValueChanged(string value)
    {
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }
}
