/*
 * Lets the user build an ordered interop priority list by moving connectivity options between an
 * "Available" grid and a "Current priority" grid. OnParametersSet turns the bound Value into
 * option objects and derives the available ones as everything else. When the inner component
 * reports a change, the selected options are read back into a ConnectivityType list and sent up
 * through ValueChanged. A comma-joined key of the values prevents rebuilding the lists when the
 * parent passes back the same sequence.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.WebUtilities;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConfigV2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.VideoSystems;

[Authorize(Policy = "ConfigAccess")]
public class InteropPriorityPicker : ComponentBase
{
    /// <summary>
    /// Fixes the full option set and the order of unselected options; each Id is a
    /// ConnectivityType.
    /// </summary>
    private readonly List<DropdownOptions<ConnectivityType, string>> _allOptions = [
        new DropdownOptions<ConnectivityType, string>(ConnectivityType.Teams, "Microsoft Teams"),
        new DropdownOptions<ConnectivityType, string>(ConnectivityType.ZoomRoom, "Zoom Room"),
        new DropdownOptions<ConnectivityType, string>(ConnectivityType.Webex, "Cisco Webex"),
        new DropdownOptions<ConnectivityType, string>(ConnectivityType.Bluejeans, "Bluejeans / Verizon Control (Legacy)"),
        new DropdownOptions<ConnectivityType, string>(ConnectivityType.GlobalConnect, "Global Connect / Crestel Control"),
        new DropdownOptions<ConnectivityType, string>(ConnectivityType.PlantronicsC60, "Plantronics / Poly C60"),
        new DropdownOptions<ConnectivityType, string>(ConnectivityType.PolyStudio, "Polystudio"),
];

    private List<DropdownOptions<ConnectivityType, string>> _selectedOptions = null!;
    private List<DropdownOptions<ConnectivityType, string>> _availableOptions = null!;
    /// <summary>
    /// Key of the value last applied to the lists; it starts null, and a built key is never null,
    /// so the first OnParametersSet always builds the lists.
    /// </summary>
    private string? _lastValueKey;

    [Parameter] public List<ConnectivityType> Value { get; set; } = null!;
    [Parameter] public EventCallback<List<ConnectivityType>> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Passes both lists, "Id" as the key field, the two captions and OnOptionsChanged, plus
        // one Title column for each grid.
        global::__Blazor.DorviLia.ConfigV2.Components.VideoSystems.InteropPriorityPicker.TypeInference.CreateOptionsAndSelected_0<DropdownOptions<ConnectivityType, string>>(
            __builder, 0,
            1, _availableOptions,
            2, _selectedOptions,
            3, "Id",
            4, true,
            5, false,
            6, "Available Interop",
            7, "Current Interop Priority",
            8, EventCallback.Factory.Create(this, OnOptionsChanged),
            9, (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<GridColumn>(10);
                __builder2.AddComponentParameter(11, "Field", "Title");
                __builder2.AddComponentParameter(12, "Title", "Interop option");
                __builder2.CloseComponent();
            }),
            13, (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<GridColumn>(14);
                __builder2.AddComponentParameter(15, "Field", "Title");
                __builder2.AddComponentParameter(16, "Title", "Interop option");
                __builder2.CloseComponent();
            }));
    }

    protected override void OnParametersSet()
    {
        var valueKey = GetValueKey(Value);
        // Skips rebuilding when the same sequence comes back, e.g. the parent echoing its own
        // ValueChanged. The key is order-sensitive, so a reordered list still rebuilds. Value must
        // not be null, or GetValueKey throws.
        if (valueKey == _lastValueKey) return;

        // Keeps Value's order; Single throws for a value missing from _allOptions, and a repeated
        // value yields the same option twice.
        _selectedOptions = Value.Select(x => _allOptions.Single(y => y.Id == x)).ToList();
        // Selected entries are the same instances held in _allOptions, so Except removes exactly
        // them and leaves the rest in catalogue order.
        _availableOptions = _allOptions.Except(_selectedOptions).ToList();
        _lastValueKey = valueKey;
    }

    private async Task OnOptionsChanged()
    {
        // Relies on the inner component having reordered or changed _selectedOptions in place,
        // since that field is only reassigned in OnParametersSet.
        Value = _selectedOptions.Select(x => x.Id).ToList();
        // Recording the key before notifying means the parent's echo of this list takes the early
        // return instead of rebuilding.
        _lastValueKey = GetValueKey(Value);
        await ValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Joins the enum's integer values in order, e.g. values 3 then 1 give "3,1".
    /// </summary>
    private static string GetValueKey(IEnumerable<ConnectivityType> value)
        => string.Join(",", value.Select(x => (int)x));
}
