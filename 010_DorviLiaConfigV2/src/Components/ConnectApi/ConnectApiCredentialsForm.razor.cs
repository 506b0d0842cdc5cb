/*
 * Renders the editable Connect API credential fields inside a Telerik form bound to the
 * Credentials draft, and validates them with the data-annotation rules declared on that draft.
 * BuildRenderTree lays out the form, hands the three inputs to BuildFormItems (each built by
 * CredentialField), and hands the message box and buttons to BuildFormButtons. Typed values go
 * straight into the parent's draft object through ValueChanged, and a valid submit raises OnSave.
 * The parent reports progress and failures back through IsSaving and SaveError, and
 * OnParametersSet pushes SaveError changes into the message box captured during rendering.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.BlazorComponentLibrary.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.ConnectApi;

/// <summary>
/// Shared Connect API credential inputs used by create and edit dialogs.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class ConnectApiCredentialsForm : ComponentBase
{
    /// <summary>
    /// Set by the reference capture in BuildFormButtons. Until that render has run it is null, and
    /// the null-conditional calls in OnParametersSet do nothing.
    /// </summary>
    private VeldelorMessageBox? _messageBox;
    /// <summary>
    /// Last SaveError pushed to the message box. Incoming parameters are compared against it so the
    /// box is only touched when the text actually changes.
    /// </summary>
    private string _displayedSaveError = "";

    /// <summary>
    /// Editable credentials draft.
    /// </summary>
    [Parameter, EditorRequired]
    public ConnectApiCredentialsDraft Credentials { get; set; } = new();

    /// <summary>
    /// True while the parent dialog is saving.
    /// </summary>
    [Parameter]
    public bool IsSaving { get; set; }

    /// <summary>
    /// Save error text shown at the bottom of the form.
    /// </summary>
    [Parameter]
    public string SaveError { get; set; } = "";

    /// <summary>
    /// True when the parent dialog supports Cancel/Close.
    /// </summary>
    [Parameter]
    public bool CanCancel { get; set; }

    /// <summary>
    /// Invoked only after validation passes.
    /// </summary>
    [Parameter]
    public EventCallback OnSave { get; set; }

    /// <summary>
    /// Invoked by the Cancel button.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Parent re-renders pass the same SaveError again, and returning here keeps an unchanged
        // error from being re-shown on every render. For example, going from "" to "Save failed"
        // shows the error once, and later renders that still carry "Save failed" stop here.
        if (SaveError == _displayedSaveError)
        {
            return;
        }

        _displayedSaveError = SaveError;

        // A blank or whitespace-only error clears the box instead of showing an empty message.
        if (string.IsNullOrWhiteSpace(SaveError))
        {
            _messageBox?.Clear();
            return;
        }

        _messageBox?.ShowError(SaveError, "", true);
    }

    /// <summary>
    /// Bound to the form's OnValidSubmit, so OnSave runs only after DataAnnotationsValidator
    /// reports no errors. The Save button sets no OnClick of its own.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        await OnSave.InvokeAsync();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikForm>(0);
        builder.AddComponentParameter(1, "Size", "lg");
        // The form builds its validation context from this same draft instance, so both edits and
        // validation act on the parent's object.
        builder.AddComponentParameter(2, "Model", (object)Credentials);
        builder.AddComponentParameter(3, "Width", "100%");
        builder.AddComponentParameter(4, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
        // DataAnnotationsValidator makes the Required, Url and StringLength attributes on the
        // draft drive both submit validation and the per-field messages.
        builder.AddAttribute(5, "FormValidation", (RenderFragment)(validation =>
        {
            validation.OpenComponent<DataAnnotationsValidator>(0);
            validation.CloseComponent();
        }));
        builder.AddAttribute(6, "FormItems", (RenderFragment)BuildFormItems);
        builder.AddAttribute(7, "FormButtons", (RenderFragment)BuildFormButtons);
        builder.CloseComponent();
    }

    private void BuildFormItems(RenderTreeBuilder items)
    {
        items.OpenComponent<FormItem>(0);
        items.AddComponentParameter(1, "Field", nameof(ConnectApiCredentialsDraft.ApiUrl));
        items.AddAttribute(2, "Template", CredentialField(
            "URL",
            "connect-api-url",
            false,
            () => Credentials.ApiUrl,
            value => Credentials.ApiUrl = value,
            () => Credentials.ApiUrl));
        items.CloseComponent();
        items.AddMarkupContent(3, "\n    ");

        items.OpenComponent<FormItem>(4);
        items.AddComponentParameter(5, "Field", nameof(ConnectApiCredentialsDraft.TenantId));
        items.AddAttribute(6, "Template", CredentialField(
            "Tenant ID",
            "connect-api-tenant-id",
            false,
            () => Credentials.TenantId,
            value => Credentials.TenantId = value,
            () => Credentials.TenantId));
        items.CloseComponent();
        items.AddMarkupContent(7, "\n    ");

        items.OpenComponent<FormItem>(8);
        items.AddComponentParameter(9, "Field", nameof(ConnectApiCredentialsDraft.ClientSecret));
        items.AddAttribute(10, "Template", CredentialField(
            "Client Secret",
            "connect-api-client-secret",
            true,
            () => Credentials.ClientSecret,
            value => Credentials.ClientSecret = value,
            () => Credentials.ClientSecret));
        items.CloseComponent();
    }

    /// <summary>
    /// Builds one labelled text box plus its validation message. getValue supplies the current text
    /// at render time and setValue writes each change back into the draft. valueExpression
    /// identifies the property to the edit context, so that property's errors reach this field's
    /// TelerikValidationMessage.
    /// </summary>
    private RenderFragment CredentialField(
        string label,
        string testId,
        bool password,
        Func<string> getValue,
        Action<string> setValue,
        Expression<Func<string>> valueExpression) => field =>
    {
        field.AddMarkupContent(0, $"<label class=\"k-label k-form-label\" data-testid=\"{testId}\">{label}</label>\n        ");
        field.OpenComponent<TelerikTextBox>(1);
        // Only the client secret passes true, which masks its input. The parameter keeps sequence
        // 2 whether or not it is emitted, so render diffs stay aligned.
        if (password)
        {
            field.AddComponentParameter(2, "Password", true);
        }
        field.AddComponentParameter(3, "Width", "100%");
        field.AddComponentParameter(4, "Size", "lg");
        field.AddComponentParameter(5, "Value", getValue());
        field.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        field.AddComponentParameter(7, "ValueExpression", valueExpression);
        field.CloseComponent();
        field.AddMarkupContent(8, "\n        ");
        field.OpenComponent<TelerikValidationMessage<string>>(9);
        // Uses the same expression as ValueExpression, so the message lists this property's
        // errors.
        field.AddComponentParameter(10, "For", valueExpression);
        field.CloseComponent();
    };

    private void BuildFormButtons(RenderTreeBuilder buttons)
    {
        buttons.OpenComponent<TelerikStackLayout>(0);
        buttons.AddComponentParameter(1, "Orientation", StackLayoutOrientation.Vertical);
        buttons.AddComponentParameter(2, "Spacing", "10px");
        buttons.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<VeldelorMessageBox>(0);
            // Captures the instance so OnParametersSet can show or clear SaveError.
            stack.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
            stack.CloseComponent();
            stack.AddMarkupContent(2, "\n      ");
            stack.OpenComponent<TelerikStackLayout>(3);
            stack.AddComponentParameter(4, "HorizontalAlign", StackLayoutHorizontalAlign.Center);
            stack.AddComponentParameter(5, "Spacing", "10px");
            stack.AddAttribute(6, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TelerikButton>(0);
                row.AddComponentParameter(1, "ThemeColor", "primary");
                // While IsSaving is true, the button is disabled and its label changes to
                // "Saving...".
                row.AddComponentParameter(2, "Enabled", !IsSaving);
                row.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(0, IsSaving ? "Saving..." : "Save");
                }));
                row.CloseComponent();

                if (CanCancel)
                {
                    // Sequences continue from 4 rather than reusing 0–3, so the optional Cancel
                    // button keeps its own positions when it appears or disappears.
                    row.OpenComponent<TelerikButton>(4);
                    row.AddComponentParameter(5, "Class", "k-ml-2");
                    row.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
                    row.AddComponentParameter(7, "Enabled", !IsSaving);
                    row.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
                    {
                        content.AddContent(0, "Cancel");
                    }));
                    row.CloseComponent();
                }
            }));
            stack.CloseComponent();
        }));
        buttons.CloseComponent();
    }
}
