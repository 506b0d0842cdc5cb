/*
 * Edits the HTML body of an email template inside a Telerik form and lets the user toggle a
 * preview of it. Each HTML edit is written straight onto the Template parameter and then reported
 * to the parent through OnFormFieldChanged; the form's OnUpdate reports other changes the same
 * way. Validation is not run on every keystroke. Instead, the parent calls ValidateForm, which
 * checks the template's data annotations and, on failure, shows the results in the message box
 * captured from the form's button area. The preview is handed the same Template object that the
 * form edits.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.EmailTemplates
{
    [Authorize(Policy = "ConfigAccess")]
    public class EmailTemplateForm : ComponentBase
    {
        /// <summary>
        /// Added to the wrapper elements and must equal the attribute written literally into the
        /// label and hint markup, so that all of them carry the same marker.
        /// </summary>
        private const string ScopeAttribute = "b-bm7sw6lbbb";

        /// <summary>
        /// Captured inside the FormButtons fragment, so it stays null until TelerikForm has
        /// rendered that area; ValidateForm copes with this through ?.
        /// </summary>
        private VeldelorMessageBox? _messageBox;
        private bool _showPreview;

        /// <summary>
        /// Changed in place by OnHtmlChanged, so the parent's own object holds the edits; the
        /// default new() only applies when no template is supplied.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public EmailTemplate Template { get; set; } = new();

        /// <summary>
        /// Raised without arguments, so a handler has to read the current state from Template.
        /// </summary>
        [Parameter]
        public EventCallback OnFormFieldChanged { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikForm>(0);
            builder.AddComponentParameter(1, "Size", "lg");
            builder.AddComponentParameter(2, "Model", Template);
            builder.AddComponentParameter(3, "Width", "100%");
            // Both this form-level update and the text area's own ValueChanged end in
            // OnFormFieldChanged.
            builder.AddComponentParameter(4, "OnUpdate", EventCallback.Factory.Create<FormUpdateEventArgs>(this, OnAnyFieldChanged));
            builder.AddAttribute(5, "FormValidation", (RenderFragment)(validation =>
            {
                validation.OpenComponent<DataAnnotationsValidator>(6);
                validation.CloseComponent();
            }));
            builder.AddAttribute(7, "FormItems", (RenderFragment)(items =>
            {
                items.OpenComponent<FormItem>(8);
                items.AddComponentParameter(9, "Field", "Html");
                items.AddAttribute(10, "Template", (RenderFragment)(item =>
                {
                    item.AddMarkupContent(11, "<label for=\"email-template-html\" class=\"k-label k-form-label\" b-bm7sw6lbbb>HTML:</label>\n        ");
                    item.OpenElement(12, "div");
                    item.AddAttribute(13, "class", "email-template-source");
                    item.AddAttribute(14, ScopeAttribute);
                    item.OpenComponent<TelerikTextArea>(15);
                    item.AddComponentParameter(16, "Id", "email-template-html");
                    item.AddComponentParameter(17, "Value", Template.Html);
                    item.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, OnHtmlChanged));
                    // ValueExpression ties the text area to Template.Html, so errors from the
                    // DataAnnotationsValidator are reported for this field and shown by the
                    // TelerikValidationMessage below.
                    item.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => Template.Html));
                    item.AddComponentParameter(20, "Rows", (int?)18);
                    // Limits the text area input to 16384 characters.
                    item.AddComponentParameter(21, "MaxLength", (int?)16384);
                    item.AddComponentParameter(22, "Width", "100%");
                    item.CloseComponent();
                    item.CloseElement();
                    item.AddMarkupContent(23, "\n        ");
                    item.OpenComponent<TelerikValidationMessage<string>>(24);
                    item.AddComponentParameter(25, "For", (Expression<Func<string>>)(() => Template.Html));
                    item.CloseComponent();
                    item.AddMarkupContent(26, "\n        ");
                    item.AddMarkupContent(27, "<p class=\"k-form-hint\" b-bm7sw6lbbb>Keep placeholders such as %subject%, %URI%, and %if suggestion% ... %endif suggestion% intact.</p>");
                }));
                items.CloseComponent();
            }));
            builder.AddAttribute(28, "FormButtons", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<VeldelorMessageBox>(29);
                buttons.AddComponentReferenceCapture(30, value => _messageBox = (VeldelorMessageBox)value);
                buttons.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\n\n");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "email-template-tools");
            builder.AddAttribute(34, ScopeAttribute);
            builder.OpenComponent<TelerikButton>(35);
            builder.AddComponentParameter(36, "Id", "preview-email-template-draft");
            builder.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePreview));
            builder.AddComponentParameter(38, "Icon", SvgIcon.Eye);
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(content =>
                content.AddContent(40, _showPreview ? "Hide Preview" : "Preview")));
            builder.CloseComponent();
            builder.CloseElement();

            // The preview exists only while _showPreview is true; hiding it removes the component
            // from the tree, so it is created anew each time it is shown.
            if (_showPreview)
            {
                builder.OpenComponent<EmailTemplatePreview>(41);
                builder.AddComponentParameter(42, "Template", Template);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Ignores which field changed, so the parent only learns that some field did.
        /// </summary>
        private Task OnAnyFieldChanged(FormUpdateEventArgs args) => OnFormFieldChanged.InvokeAsync();

        private async Task OnHtmlChanged(string value)
        {
            // The value is assigned before notifying, so a parent handler that reads Template
            // already sees the new HTML.
            Template.Html = value;
            await OnFormFieldChanged.InvokeAsync();
        }

        /// <summary>
        /// Each click flips the flag, and the button text and the preview follow it on the next
        /// render.
        /// </summary>
        private void TogglePreview() => _showPreview = !_showPreview;

        /// <summary>
        /// Returns true when the template passes its data annotations. Otherwise it gathers the
        /// validation results, hands them to the message box (a no-op if the box has not been
        /// captured yet) and returns false.
        /// </summary>
        public bool ValidateForm()
        {
            if (!Template.ValidateUsingDataAnnotations())
            {
                var validationResults = Template.ValidationResult();
                _messageBox?.ShowValidationFeedback(validationResults);
                return false;
            }

            return true;
        }
    }
}
