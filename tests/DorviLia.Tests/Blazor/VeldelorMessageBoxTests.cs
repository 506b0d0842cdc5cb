/*
 * Renders VeldelorMessageBox under bUnit. It calls its public Show methods through the renderer
 * and checks the markup that results. The tests cover error display and dismissal, hiding the
 * close button, the footer style, and the list of validation errors.
 */
using System.ComponentModel.DataAnnotations;
using Bunit;
using DorviLia.BlazorComponentLibrary.Components;

namespace DorviLia.Tests.Blazor
{
    public class VeldelorMessageBoxTests : BunitContext
    {
        [Fact]
        public void ShowError_ShowsHeaderAndMessage_AndDismissClearsIt()
        {
            var cut = Render<VeldelorMessageBox>();
            // Nothing is rendered until a Show method is called.
            Assert.Empty(cut.Markup.Trim());

            // InvokeAsync runs the call on the renderer's dispatcher, which a component state
            // change needs. The first argument is the message and the second is the header.
            cut.InvokeAsync(() => cut.Instance.ShowError("Could not save.", "Save failed"));

            Assert.Contains("veldelor-message-box--error", cut.Markup);
            Assert.Contains("Save failed", cut.Markup);
            Assert.Contains("Could not save.", cut.Markup);

            // The dismiss button is the only button here, and clicking it empties the markup
            // again.
            cut.Find("button").Click();

            Assert.Empty(cut.Markup.Trim());
        }

        [Fact]
        public void ShowError_WithoutCloseButton_ShowsNoDismiss()
        {
            var cut = Render<VeldelorMessageBox>();

            cut.InvokeAsync(() => cut.Instance.ShowError("Outdated.", closeButtonVisible: false, isFooter: true));

            // With closeButtonVisible false, no button is rendered at all.
            Assert.Empty(cut.FindAll("button"));
            Assert.Contains("veldelor-message-box--footer", cut.Markup);
        }

        [Fact]
        public void ShowValidationFeedback_ListsEachError()
        {
            var cut = Render<VeldelorMessageBox>();

            cut.InvokeAsync(() => cut.Instance.ShowValidationFeedback(new List<ValidationResult>
            {
                new("Name is required"),
                new("Port must be a number")
            }));

            var items = cut.FindAll(".validation-list li");
            Assert.Equal(new[] { "Name is required", "Port must be a number" }, items.Select(i => i.TextContent));
            // The header counts the results that were passed in, here 2.
            Assert.Contains("Validation Errors (2)", cut.Markup);
        }
    }
}
