/*
 * Renders a dropdown of connectivity types limited to the options that
 * VideoSystemConnectivityOptions gives for the current Manufacturer and EndpointType. A Value
 * outside those options is shown as no selection, and selections outside them are ignored. When
 * ClickToJoin is chosen, it also shows setup instructions that depend on Manufacturer ("1" or "2")
 * and ShowOnPremFeatures.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.VideoSystems;

[Authorize(Policy = "ConfigAccess")]
public class ConnectivityTypePicker : ComponentBase
{
    [Parameter]
    public string Manufacturer { get; set; } = "1";
    [Parameter]
    public EndpointTypes EndpointType { get; set; } = EndpointTypes.CameraSystem;
    [Parameter]
    public VideoSystemConnectivityType? Value { get; set; }
    [Parameter]
    public EventCallback<VideoSystemConnectivityType?> ValueChanged { get; set; }
    [Parameter]
    public bool ShowOnPremFeatures { get; set; }
    [Parameter]
    public bool IsWebexDevice { get; set; }

    /// <summary>
    /// Recomputed on every access, so a change to Manufacturer or EndpointType changes the list on
    /// the next render. One render reads it more than once.
    /// </summary>
    private List<KeyValuePair<VideoSystemConnectivityType, string>> Options => VideoSystemConnectivityOptions.GetOptions(Manufacturer, EndpointType);

    /// <summary>
    /// If Value is a type not offered for this manufacturer and endpoint, the dropdown receives
    /// null and shows nothing, while Value itself stays as passed in.
    /// </summary>
    private VideoSystemConnectivityType? SelectedValue =>
        Options.Any(option => option.Key == Value) ? Value : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikDropDownList<KeyValuePair<VideoSystemConnectivityType, string>, VideoSystemConnectivityType?>>(0);
        builder.AddComponentParameter(1, "Data", (IEnumerable<KeyValuePair<VideoSystemConnectivityType, string>>)Options);
        builder.AddComponentParameter(2, "Id", "connectivity-type");
        builder.AddComponentParameter(3, "Value", SelectedValue);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<VideoSystemConnectivityType?>(this, OnValueChanged));
        // The expression points at this component's Value, which lets the dropdown tie any
        // validation state to this parameter.
        builder.AddComponentParameter(5, "ValueExpression", (Expression<Func<VideoSystemConnectivityType?>>)(() => Value));
        builder.AddComponentParameter(6, "TextField", "Value");
        builder.AddComponentParameter(7, "ValueField", "Key");
        builder.AddComponentParameter(8, "Width", "100%");
        builder.AddAttribute(9, "DropDownListSettings", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListPopupSettings>(0);
            settings.AddComponentParameter(1, "Height", "auto");
            settings.CloseComponent();
        }));
        builder.CloseComponent();

        // Instructions appear only for ClickToJoin, and never when IsWebexDevice is set or the
        // endpoint is a RoomPanel.
        if (Value != VideoSystemConnectivityType.ClickToJoin || IsWebexDevice || EndpointType == EndpointTypes.RoomPanel)
        {
            return;
        }

        // Three cases follow. Manufacturer "1" without on-prem features gets expanded instructions
        // with a link. Manufacturer "1" with on-prem features gets a note about entering
        // credentials. Manufacturer "2" gets a connector link. Any other manufacturer gets no box.
        if (Manufacturer == "1" && !ShowOnPremFeatures)
        {
            // Only this branch wraps its box in a div with top margin.
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "mt-2");
            builder.OpenComponent<InfoBox>(12);
            builder.AddComponentParameter(13, "HeaderText", "Set up the Cisco macro");
            builder.AddComponentParameter(14, "Expanded", true);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "For a macro-capable device such as DX70 or newer, set its local address above and make sure the global Suite URL is reachable from the device. Configure the device’s calendar and save your changes first. Open ");
                content.OpenElement(1, "a");
                content.AddAttribute(2, "href", "clicktojoin");
                content.AddAttribute(3, "target", "_blank");
                content.AddAttribute(4, "rel", "noopener noreferrer");
                content.AddContent(5, "Click to JOIN");
                content.CloseElement();
                content.AddMarkupContent(6, ", complete setup if prompted, then expand <strong>Cisco macro connector</strong>. Select the device’s calendar, click <strong>Download selected macro bundle</strong>, and install the macro on the endpoint.");
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Manufacturer == "1" && ShowOnPremFeatures)
        {
            builder.OpenComponent<InfoBox>(16);
            builder.AddComponentParameter(17, "HeaderText", "Set up direct Click to JOIN");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "Enter the device’s local address, username, and password above so JOIN can push buttons directly.");
            }));
            builder.CloseComponent();
        }
        else if (Manufacturer == "2")
        {
            builder.OpenComponent<InfoBox>(19);
            builder.AddComponentParameter(20, "HeaderText", "Set up Click to JOIN for HP Poly");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(0, "Configure the ");
                content.OpenElement(1, "a");
                content.AddAttribute(2, "href", "clicktojoin");
                content.AddAttribute(3, "target", "_blank");
                content.AddAttribute(4, "rel", "noopener noreferrer");
                content.AddContent(5, "HP Poly connector");
                content.CloseElement();
                content.AddMarkupContent(6, " and the device’s calendar.");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Values not in the current options are ignored, so the parent is never told about them. Value
    /// is set locally before the callback, so the next render shows the choice even if the parent
    /// does not bind it back.
    /// </summary>
    private async Task OnValueChanged(VideoSystemConnectivityType? value)
    {
        if (!Options.Any(option => option.Key == value))
        {
            return;
        }

        Value = value;
        await ValueChanged.InvokeAsync(value);
    }
}
