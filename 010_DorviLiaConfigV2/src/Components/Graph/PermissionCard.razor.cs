/*
 * Summarises permission state in a card: a granted-out-of-total count, one status indicator, a
 * help button, and chip lists for granted, missing required and missing optional permissions.
 * BuildRenderTree builds the card shell and hands the body to BuildCardBody. BuildCardBody picks
 * the status from the two missing lists and renders each list through AddChips, with a theme
 * colour per category. The missing sections appear only when their list is non-empty, while the
 * granted chip list is always rendered.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.ConfigV2.Components.Utils;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Graph;

/// <summary>
/// Reusable permission card with a help trigger.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class PermissionCard : ComponentBase
{
    /// <summary>
    /// Missing required permissions.
    /// </summary>
    [Parameter]
    public required List<string> MissingPermissions { get; set; }

    /// <summary>
    /// Missing optional permissions.
    /// </summary>
    [Parameter]
    public List<string> MissingOptionalPermissions { get; set; } = new();

    /// <summary>
    /// Granted permissions.
    /// </summary>
    [Parameter]
    public required List<string> GrantedPermissions { get; set; }

    /// <summary>
    /// The sum of all three lists. For example, 5 granted, 2 missing required and 1 missing
    /// optional render "5 of 8 permissions granted". MissingOptionalPermissions defaults to an
    /// empty list, so the sum works when the parent omits it. Lists are not deduplicated, so a name
    /// present in two lists is counted twice.
    /// </summary>
    private int TotalPermissions => GrantedPermissions.Count + MissingPermissions.Count + MissingOptionalPermissions.Count;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "permission-card-shell");
        builder.OpenComponent<TelerikCard>(2);
        builder.AddComponentParameter(3, "Width", "100%");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardBody>(0);
            card.AddAttribute(1, "ChildContent", (RenderFragment)BuildCardBody);
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildCardBody(RenderTreeBuilder body)
    {
        body.OpenElement(0, "div");
        body.AddAttribute(1, "class", "permission-card-status");

        body.OpenElement(2, "div");
        body.AddAttribute(3, "class", "permission-card-status-summary");

        body.OpenElement(4, "div");
        body.AddAttribute(5, "class", "permission-card-title-row");
        body.AddMarkupContent(6, "<h4 class=\"permission-card-title\">Permissions</h4>\n            ");
        body.OpenElement(7, "span");
        body.AddAttribute(8, "class", "permission-card-summary");
        body.AddContent(9, GrantedPermissions.Count);
        body.AddContent(10, " of ");
        body.AddContent(11, TotalPermissions);
        body.AddContent(12, " permissions granted");
        body.CloseElement();
        body.CloseElement();

        // The success message appears only when both missing lists are empty. If any required
        // permission is missing, the error chip is shown even when optional ones are missing too.
        // The warning chip appears only when optional permissions alone are missing.
        if (!MissingPermissions.Any() && !MissingOptionalPermissions.Any())
        {
            body.OpenElement(13, "div");
            body.AddAttribute(14, "class", "permission-card-state permission-card-state--success");
            body.OpenComponent<TelerikSvgIcon>(15);
            body.AddComponentParameter(16, "Icon", (ISvgIcon)SvgIcon.CheckCircle);
            body.AddComponentParameter(17, "Size", "lg");
            body.CloseComponent();
            body.AddMarkupContent(18, "\n              ");
            body.AddMarkupContent(19, "<span>All required permissions are in place</span>");
            body.CloseElement();
        }
        else if (MissingPermissions.Any())
        {
            body.OpenComponent<TelerikChip>(20);
            body.AddComponentParameter(21, "Text", "Missing Required Permissions");
            body.AddComponentParameter(22, "ThemeColor", "error");
            body.AddComponentParameter(23, "Icon", (object)SvgIcon.WarningCircle);
            body.CloseComponent();
        }
        else
        {
            body.OpenComponent<TelerikChip>(24);
            body.AddComponentParameter(25, "Text", "Missing Optional Permissions");
            body.AddComponentParameter(26, "ThemeColor", "warning");
            body.AddComponentParameter(27, "Icon", (object)SvgIcon.InfoCircle);
            body.CloseComponent();
        }

        body.CloseElement();
        body.AddMarkupContent(28, "\n        ");
        // Passes the page and section keys that the help button opens for this card.
        body.OpenComponent<VeldelorHelpButton>(29);
        body.AddComponentParameter(30, "Page", "office365integration");
        body.AddComponentParameter(31, "Section", "permissions");
        body.CloseComponent();
        body.CloseElement();

        body.AddMarkupContent(32, "\n\n      ");
        body.OpenElement(33, "div");
        body.AddAttribute(34, "class", "permission-chip-list");
        // Granted chips are always emitted. With no granted permissions, this leaves an empty
        // chip-list div.
        AddChips(body, GrantedPermissions, "success");
        body.CloseElement();

        if (MissingPermissions.Any())
        {
            body.OpenElement(35, "div");
            body.AddAttribute(36, "class", "permission-card-section");
            body.OpenElement(37, "strong");
            body.AddAttribute(38, "class", "permission-card-label permission-card-label--required");
            body.AddContent(39, "Missing Required (");
            // The count in the label equals the number of chips rendered below it.
            body.AddContent(40, MissingPermissions.Count);
            body.AddContent(41, "):");
            body.CloseElement();
            body.AddMarkupContent(42, "\n          ");
            body.OpenElement(43, "div");
            body.AddAttribute(44, "class", "permission-chip-list");
            AddChips(body, MissingPermissions, "error");
            body.CloseElement();
            body.CloseElement();
        }

        if (MissingOptionalPermissions.Any())
        {
            body.OpenElement(45, "div");
            body.AddAttribute(46, "class", "permission-card-section");
            body.OpenElement(47, "strong");
            body.AddAttribute(48, "class", "permission-card-label permission-card-label--optional");
            body.AddContent(49, "Missing Optional (");
            body.AddContent(50, MissingOptionalPermissions.Count);
            body.AddContent(51, "):");
            body.CloseElement();
            body.AddMarkupContent(52, "\n          ");
            body.OpenElement(53, "div");
            body.AddAttribute(54, "class", "permission-chip-list");
            AddChips(body, MissingOptionalPermissions, "warning");
            body.CloseElement();
            body.AddMarkupContent(55, "\n          ");
            // This note is rendered only inside the missing-optional section.
            body.AddMarkupContent(56, "<div class=\"permission-card-note\"><em>Additional permissions allow easier and faster configuration</em></div>");
            body.CloseElement();
        }
    }

    /// <summary>
    /// Emits one non-removable chip per entry, in list order and including duplicates. Every chip
    /// reuses sequences 0–3 and no key is set, so the renderer matches chips by position across
    /// renders.
    /// </summary>
    private static void AddChips(RenderTreeBuilder builder, IEnumerable<string> permissions, string themeColor)
    {
        foreach (var permission in permissions)
        {
            builder.OpenComponent<TelerikChip>(0);
            builder.AddComponentParameter(1, "Text", permission);
            builder.AddComponentParameter(2, "ThemeColor", themeColor);
            builder.AddComponentParameter(3, "Removable", false);
            builder.CloseComponent();
        }
    }
}
