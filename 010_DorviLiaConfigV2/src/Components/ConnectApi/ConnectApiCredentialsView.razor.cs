/*
 * Shows the three Connect API credential values read-only, each under a label and inside a
 * CopyButton that is given the raw value to copy. The client secret is passed a masked display
 * text, while the value it copies stays the real secret.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.BlazorComponentLibrary.Components;

namespace DorviLia.ConfigV2.Components.ConnectApi;

/// <summary>
/// Shared read-only display of Connect API credentials with CopyButton values.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class ConnectApiCredentialsView : ComponentBase
{
    /// <summary>
    /// A fixed mask length, so the displayed dots say nothing about the secret's real length.
    /// </summary>
    private const int _secretMaskLength = 30;

    /// <summary>
    /// Connect API base URL.
    /// </summary>
    [Parameter]
    public string ApiUrl { get; set; } = "";

    /// <summary>
    /// Entra tenant used to issue Connect API tokens.
    /// </summary>
    [Parameter]
    public string TenantId { get; set; } = "";

    /// <summary>
    /// Connect API client secret.
    /// </summary>
    [Parameter]
    public string ClientSecret { get; set; } = "";

    /// <summary>
    /// An empty or whitespace secret gives an empty display. Any other secret, whether 8 or 200
    /// characters, shows exactly 30 bullets.
    /// </summary>
    private string _maskedClientSecret =>
        string.IsNullOrWhiteSpace(ClientSecret)
            ? ""
            : new string('•', _secretMaskLength);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-4");
        // The label test ids match the ones ConnectApiCredentialsForm uses for the same fields.
        builder.AddMarkupContent(2, "<label class=\"k-label k-form-label\" data-testid=\"connect-api-url\">URL</label>\n  ");
        builder.OpenComponent<CopyButton>(3);
        builder.AddComponentParameter(4, "Width", "100%");
        builder.AddComponentParameter(5, "ContentToCopy", ApiUrl);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mb-4");
        builder.AddMarkupContent(9, "<label class=\"k-label k-form-label\" data-testid=\"connect-api-tenant-id\">Tenant ID</label>\n  ");
        builder.OpenComponent<CopyButton>(10);
        builder.AddComponentParameter(11, "Width", "100%");
        builder.AddComponentParameter(12, "ContentToCopy", TenantId);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "mb-4");
        builder.AddMarkupContent(16, "<label class=\"k-label k-form-label\" data-testid=\"connect-api-client-secret\">Client Secret</label>\n  ");
        builder.OpenComponent<CopyButton>(17);
        builder.AddComponentParameter(18, "Width", "100%");
        // ContentToCopy receives the unmasked secret, and only DisplayContent below is masked.
        builder.AddComponentParameter(19, "ContentToCopy", ClientSecret);
        builder.AddComponentParameter(20, "DisplayContent", _maskedClientSecret);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
