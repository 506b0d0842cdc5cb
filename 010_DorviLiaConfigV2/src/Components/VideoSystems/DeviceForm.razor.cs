/*
 * Renders a Telerik form bound directly to the VideoSystem model, validated through its data
 * annotations. It shows a SIP address box with an error message supplied by the parent and a local
 * address field. For type "1" systems, when the parent enables on-prem features, it also shows
 * username and password. Both the form's update event and the password field's callback raise
 * OnFormFieldChanged, so the parent hears of edits made through either path. Which fields are
 * editable depends on the Webex flag, the Type code and the endpoint type.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConfigV2.Components.Utils;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.VideoSystems;

[Authorize(Policy = "ConfigAccess")]
public class DeviceForm : ComponentBase
{
    /// <summary>
    /// Serves as the form model and is edited in place: field edits write straight to its
    /// properties rather than to a copy.
    /// </summary>
    [Parameter, EditorRequired] public VideoSystemVM VideoSystem { get; set; } = null!;

    /// <summary>
    /// Only has an effect together with Type "1"; when false, the credential group is hidden for
    /// every type.
    /// </summary>
    [Parameter] public bool ShowOnPremFeatures { get; set; }

    /// <summary>
    /// Raised without arguments after each form update and after each password change.
    /// </summary>
    [Parameter] public EventCallback OnFormFieldChanged { get; set; }

    /// <summary>
    /// Validation error message for SIP address field. Empty/null means valid.
    /// </summary>
    [Parameter] public string SipAddressValidationError { get; set; }

    /// <summary>
    /// True only for non-Webex devices whose endpoint type is not Fallback; e.g. a Webex device
    /// gets read-only credentials whatever its endpoint type.
    /// </summary>
    private bool CanEditCredentials =>
        !VideoSystem.IsWebexDevice && VideoSystem.EndpointType is not EndpointTypes.Fallback;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikForm>(0);
        __builder.AddComponentParameter(1, "Size", "lg");
        __builder.AddComponentParameter(2, "Model", VideoSystem);
        __builder.AddComponentParameter(3, "Width", "100%");
        // Forwards the form's update event to the parent through OnAnyFieldChanged.
        __builder.AddComponentParameter(4, "OnUpdate", EventCallback.Factory.Create<FormUpdateEventArgs>(this, OnAnyFieldChanged));
        // Checks the model against its data annotation attributes.
        __builder.AddAttribute(5, "FormValidation", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DataAnnotationsValidator>(6);
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(7, "FormItems", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<FormItem>(8);
            // A custom template lets the parent's SIP error appear directly under the box; the box
            // is disabled for Webex devices.
            __builder2.AddAttribute(9, "Template", (RenderFragment)(__builder3 =>
            {
                __builder3.AddMarkupContent(10, "<label for=\"uri-input\" class=\"k-label k-form-label\">SIP Address:</label>\n        ");
                __builder3.OpenComponent<TelerikTextBox>(11);
                __builder3.AddComponentParameter(12, "Id", "uri-input");
                __builder3.AddComponentParameter(13, "Name", "URI");
                __builder3.AddComponentParameter(14, "Enabled", !VideoSystem.IsWebexDevice);
                __builder3.AddComponentParameter(15, "Value", VideoSystem.URI);
                __builder3.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, (string __value) => VideoSystem.URI = __value));
                // Points validation at VideoSystem.URI so annotation messages attach to that
                // property.
                __builder3.AddComponentParameter(17, "ValueExpression", (Expression<Func<string>>)(() => VideoSystem.URI));
                __builder3.CloseComponent();

                // Null and empty both count as valid, so the error div is rendered only for a
                // non-empty message.
                if (!string.IsNullOrEmpty(SipAddressValidationError))
                {
                    __builder3.OpenElement(18, "div");
                    __builder3.AddAttribute(19, "class", "k-form-error");
                    __builder3.AddAttribute(20, "id", "uri-validation");
                    __builder3.AddContent(21, SipAddressValidationError);
                    __builder3.CloseElement();
                }
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(22, "\n    ");
            __builder2.OpenComponent<FormItem>(23);
            __builder2.AddComponentParameter(24, "LabelText", "Local address:");
            __builder2.AddComponentParameter(25, "Field", "IPAddress");
            // Read-only for Webex devices and for Type "2"; e.g. a non-Webex Type "1" system can
            // edit it.
            __builder2.AddComponentParameter(26, "Enabled", !VideoSystem.IsWebexDevice && VideoSystem.Type != "2");
            __builder2.CloseComponent();

            // Credentials appear only when the parent enables on-prem features and Type is "1";
            // Type "2" never shows them.
            if (ShowOnPremFeatures && VideoSystem.Type == "1")
            {
                __builder2.OpenComponent<FormGroup>(27);
                __builder2.AddComponentParameter(28, "Columns", 2);
                __builder2.AddComponentParameter(29, "ColumnSpacing", "16px");
                __builder2.AddAttribute(30, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<FormItem>(31);
                    __builder3.AddComponentParameter(32, "Id", "device-username");
                    __builder3.AddComponentParameter(33, "LabelText", "Username:");
                    __builder3.AddComponentParameter(34, "Field", "Username");
                    __builder3.AddComponentParameter(35, "Enabled", CanEditCredentials);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(36, "\n        ");
                    __builder3.OpenComponent<FormItem>(37);
                    __builder3.AddComponentParameter(38, "Field", "Password");
                    __builder3.AddComponentParameter(39, "Enabled", CanEditCredentials);
                    // The password uses its own field component, which reports changes through
                    // OnPasswordUpdate instead of two-way binding to the model.
                    __builder3.AddAttribute(40, "Template", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<VeldelorPasswordField>(41);
                        __builder4.AddComponentParameter(42, "LabelText", "Password:");
                        __builder4.AddComponentParameter(43, "Editable", CanEditCredentials);
                        __builder4.AddComponentParameter(44, "OnPasswordUpdate", (Action<string>)OnPasswordUpdate);
                        __builder4.AddComponentParameter(45, "Password", VideoSystem.Password);
                        __builder4.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => VideoSystem.Password));
                        // Keyed on the VideoSystem instance, so binding a different object
                        // rebuilds the password field instead of reusing its internal state.
                        __builder4.SetKey(VideoSystem);
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
        }));
        // An empty fragment replaces the form's default buttons, so the form renders none of its
        // own.
        __builder.AddAttribute(47, "FormButtons", (RenderFragment)(__builder2 => { }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Stores the new password on the model first, so the parent sees the updated value when
    /// notified.
    /// </summary>
    private void OnPasswordUpdate(string value)
    {
        VideoSystem.Password = value;
        OnFormFieldChanged.InvokeAsync();
    }

    /// <summary>
    /// Ignores the event details and only signals that something changed.
    /// </summary>
    private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
    {
        await OnFormFieldChanged.InvokeAsync();
    }
}
