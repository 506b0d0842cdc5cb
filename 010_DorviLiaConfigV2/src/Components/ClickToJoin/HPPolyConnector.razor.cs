/*
 * Renders the HP Poly setup section of Click to JOIN: two copyable server addresses that devices
 * must be given, followed by a form holding the HP Poly connector password. Both addresses derive
 * from the suite base URL, read from injected settings at initialisation. Initialisation also
 * switches the EWS emulator on in the bound config. The form validates the config with data
 * annotations. Field updates are passed to the parent through OnFormFieldChanged, while the
 * password field writes its value straight into the config.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.ClickToJoin;

[Authorize(Policy = "ConfigAccess")]
public class HPPolyConnector : ComponentBase
{
    [Inject]
    private ExternalUrlSettings ExternalUrlSettings { get; set; }

    [Parameter] 
    [EditorRequired]
    public OneButtonToPushConfig OneButtonToPushConfig { get; set; } = null!;

    [Parameter] 
    public EventCallback OnFormFieldChanged { get; set; }

    [Parameter]
    public bool Editable { get; set; } = true;

    /// <summary>
    /// Read once in OnInitialized and reused on every render.
    /// </summary>
    private string _ewsEmulatorUrl = "";

    protected override void OnInitialized()
    {
        _ewsEmulatorUrl = ExternalUrlSettings.SuiteBaseUrl;

        // Enables the emulator on the parent's config object whenever one is present, so merely
        // showing this connector turns the setting on.
        if (OneButtonToPushConfig != null)
        {
            OneButtonToPushConfig.EWSEmulatorEnabled = true;
        }
    }

    /// <summary>
    /// The update arguments are ignored; the parent is only told that some field changed and must
    /// read the values from the config itself.
    /// </summary>
    private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
    {
        await OnFormFieldChanged.InvokeAsync();
    }

    /// <summary>
    /// Receives the password field's value and stores it in the config; with a null config the
    /// update does nothing.
    /// </summary>
    private void OnPasswordUpdate(string password)
    {
        if (OneButtonToPushConfig != null)
        {
            OneButtonToPushConfig.HPPolyConnectorPassword = password;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a config nothing is rendered, since the form and the password field both read
        // it.
        if (OneButtonToPushConfig == null)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "hp-poly-connector");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "hp-poly-connector__intro");
        builder.AddMarkupContent(4, "<p class=\"hp-poly-connector__lead\">\n        To make Click to JOIN work with HP Poly devices, the devices must be configured with the following calendar settings.\n      </p>\n\n      ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "hp-poly-connector__settings");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "hp-poly-connector__setting");
        builder.AddMarkupContent(9, "<div class=\"hp-poly-connector__device-name\">Poly G7500, Poly Studio G62, or Poly Studio X</div>\n          ");
        builder.AddMarkupContent(10, "<p class=\"hp-poly-connector__hint\">Copy this server address into the device calendar configuration.</p>\n          ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "hp-poly-connector__copy-row");
        builder.AddMarkupContent(13, "<span class=\"hp-poly-connector__copy-label\">Microsoft Exchange Server</span>\n            ");
        builder.OpenComponent<CopyButton>(14);
        builder.AddComponentParameter(15, "Width", "100%");
        // The named Poly models take the bare suite base URL.
        builder.AddComponentParameter(16, "ContentToCopy", _ewsEmulatorUrl);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n        ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "hp-poly-connector__setting");
        builder.AddMarkupContent(20, "<div class=\"hp-poly-connector__device-name\">Others</div>\n          ");
        builder.AddMarkupContent(21, "<p class=\"hp-poly-connector__hint\">Copy this server address into the device calendar configuration.</p>\n          ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "hp-poly-connector__copy-row");
        builder.AddMarkupContent(24, "<span class=\"hp-poly-connector__copy-label\">Microsoft Exchange Server</span>\n            ");
        builder.OpenComponent<CopyButton>(25);
        builder.AddComponentParameter(26, "Width", "100%");
        builder.AddComponentParameter(27, "ContentToCopy", _ewsEmulatorUrl + "/EWS/Exchange.asmx");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<TelerikForm>(28);
        builder.AddComponentParameter(29, "Size", "lg");
        // Binding the config as the model lets the DataAnnotationsValidator below check its
        // annotated properties.
        builder.AddComponentParameter(30, "Model", (object)OneButtonToPushConfig);
        builder.AddComponentParameter(31, "Width", "100%");
        builder.AddComponentParameter(32, "OnUpdate", EventCallback.Factory.Create<FormUpdateEventArgs>(this, OnAnyFieldChanged));
        builder.AddAttribute(33, "FormValidation", (RenderFragment)(validation =>
        {
            validation.OpenComponent<DataAnnotationsValidator>(34);
            validation.CloseComponent();
        }));
        builder.AddAttribute(35, "FormItems", (RenderFragment)(items =>
        {
            items.OpenComponent<FormItem>(36);
            // nameof keeps the field name in step with the property that the custom template below
            // renders.
            items.AddComponentParameter(37, "Field", nameof(OneButtonToPushConfig.HPPolyConnectorPassword));
            items.AddAttribute(38, "Template", (RenderFragment)(template =>
            {
                template.OpenComponent<VeldelorPasswordField>(39);
                template.AddComponentParameter(40, "LabelText", "HP Poly Connector Password");
                template.AddComponentParameter(41, "Editable", Editable);
                // Passed as a plain Action rather than an EventCallback, so calling it does not by
                // itself re-render this component.
                template.AddComponentParameter(42, "OnPasswordUpdate", new Action<string>(OnPasswordUpdate));
                template.AddComponentParameter(43, "Password", OneButtonToPushConfig.HPPolyConnectorPassword);
                // The expression points validation at HPPolyConnectorPassword, so its annotation
                // messages attach to this field.
                template.AddComponentParameter(44, "ValueExpression", (Expression<Func<string>>)(() => OneButtonToPushConfig.HPPolyConnectorPassword));
                template.CloseComponent();
            }));
            items.CloseComponent();
        }));
        // An empty fragment replaces the form's default buttons, so this form renders none.
        builder.AddAttribute(45, "FormButtons", (RenderFragment)(_ => { }));
        builder.CloseComponent();
    }
}
