/*
 * Renders a read-only card summarising the Webex integration of the given config. It shows a
 * connection chip, the setup mode and whether an activation code is set. In manifest-file mode it
 * also shows the OAuth client ID. The computed properties turn config values into display text,
 * and the activation code itself is never rendered. Config and its WebexIntegration are read
 * without null checks and must be set.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.BlazorComponentLibrary.Icons;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Microsoft.AspNetCore.Components;

namespace DorviLia.ConfigV2.Components.ClickToJoin;

[Authorize(Policy = "ConfigAccess")]
public class ClickToJoinWebexSummary : ComponentBase
{
    [Parameter, EditorRequired]
    public required FullConfig Config { get; set; }

    /// <summary>
    /// Maps UsingManifestFile false to the basic label and true to custom credentials; the same
    /// flag gates the client ID row below.
    /// </summary>
    private string WebexSetupMode => !Config.WebexIntegration.UsingManifestFile
        ? "Basic activation"
        : "Custom credentials";

    /// <summary>
    /// Reports only whether the code is set; an empty or whitespace-only code counts as not
    /// configured.
    /// </summary>
    private string MaskedActivationCode => !string.IsNullOrWhiteSpace(Config.WebexIntegration.ActivationCode)
        ? "Configured"
        : "Not configured";

    /// <summary>
    /// Returns the fallback for null, empty or whitespace input, e.g. "  " gives "Not configured";
    /// otherwise it returns the value unchanged.
    /// </summary>
    private static string DisplayOrFallback(string? value, string fallback)
        => !string.IsNullOrWhiteSpace(value) ? value : fallback;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikCard>(0);
        // The card's content is a nested fragment: the card receives a CardBody, whose own
        // ChildContent builds the header and the detail grid.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardBody>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddAttribute(5, "style", "display: flex; justify-content: space-between; align-items: center; gap: 1rem;");
                body.AddMarkupContent(6, "<h4 style=\"margin: 0;\">Webex integration</h4>");
                // Comparing with true shows Connected only for a true value; every other value
                // gets the red Not connected chip.
                if (Config.WebexIntegration.Connected == true)
                {
                    body.OpenComponent<TelerikChip>(7);
                    body.AddComponentParameter(8, "Text", "Connected");
                    body.AddComponentParameter(9, "ThemeColor", "success");
                    body.AddComponentParameter(10, "Size", "sm");
                    body.CloseComponent();
                }
                else
                {
                    body.OpenComponent<TelerikChip>(11);
                    body.AddComponentParameter(12, "Text", "Not connected");
                    body.AddComponentParameter(13, "ThemeColor", "error");
                    body.AddComponentParameter(14, "Size", "sm");
                    body.CloseComponent();
                }
                body.CloseElement();
                body.AddMarkupContent(15, "\n    ");

                body.OpenElement(16, "div");
                body.AddAttribute(17, "style", "margin-top: 1rem; display: grid; gap: 0.75rem;");

                body.OpenElement(18, "div");
                body.AddMarkupContent(19, "<div style=\"font-weight: 600;\">Setup mode</div>\n        ");
                body.OpenElement(20, "div");
                body.AddContent(21, WebexSetupMode);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(22, "\n      ");

                body.OpenElement(23, "div");
                body.AddMarkupContent(24, "<div style=\"font-weight: 600;\">Activation code</div>\n        ");
                body.OpenElement(25, "div");
                body.AddContent(26, MaskedActivationCode);
                body.CloseElement();
                body.CloseElement();

                // The client ID matters only with custom credentials, so basic activation omits
                // the row; a blank ID shows Not configured.
                if (Config.WebexIntegration.UsingManifestFile)
                {
                    body.OpenElement(27, "div");
                    body.AddMarkupContent(28, "<div style=\"font-weight: 600;\">OAuth client ID</div>\n          ");
                    body.OpenElement(29, "div");
                    body.AddContent(30, DisplayOrFallback(Config.WebexIntegration.webexClientId, "Not configured"));
                    body.CloseElement();
                    body.CloseElement();
                }

                body.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
