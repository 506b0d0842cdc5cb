/*
 * Renders a slide-in editor panel that pushes in from the right edge of the screen, with a dimmed
 * full-screen backdrop behind it while open. The panel holds caller-supplied Header and Content
 * fragments above Save and Close buttons. The parent opens and closes it through OpenEditor and
 * CloseEditor, which drive the captured TelerikAnimationContainer and the backdrop flag together.
 * Save raises OnSave with a cancellable argument and closes only if no handler cancelled, and
 * every close path raises OnClose before hiding.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using AnimationType = Telerik.Blazor.AnimationType;

namespace DorviLia.ConfigV2.Components.Utils
{
    /// <summary>
    /// This is a card editor that expands from the right hand side of the screen, above everything
    /// </summary>
    [Authorize(Policy = "ConfigAccess")]
    public class GridEditor : ComponentBase
    {
        [Parameter]
        public RenderFragment? Content { get; set; }

        /// <summary>
        /// Set by the reference capture during rendering, so it stays null until the first render
        /// has completed; until then OpenEditor and CloseEditor do nothing.
        /// </summary>
        private TelerikAnimationContainer? TAC { get; set; }

        // Lets us slide over the page from the right
        bool _isBackdropVisible = false;

        [Parameter]
        public EventCallback OnClose { get; set; }
        [Parameter]
        public EventCallback<CancelEventArgs> OnSave { get; set; }
        [Parameter]
        public RenderFragment? Header { get; set; }

        [Parameter]
        public bool HasUnsavedChanges { get; set; }
        [Parameter]
        public bool DisableSaveWhenNoUnsavedChanges { get; set; }

        /// <summary>
        /// Shows the Save button in the primary colour while there are unsaved changes, and in the
        /// neutral base colour otherwise.
        /// </summary>
        private string _themeColor => HasUnsavedChanges ? "primary" : "base";
        /// <summary>
        /// Save is disabled only when DisableSaveWhenNoUnsavedChanges is true and HasUnsavedChanges
        /// is false, since true and false gives !true || false, which is false; every other
        /// combination leaves it enabled.
        /// </summary>
        private bool _saveEnabled => !this.DisableSaveWhenNoUnsavedChanges || this.HasUnsavedChanges;

        public async Task OpenEditor()
        {
            if ((this.TAC != null))
            {
                // The flag is set after the show call returns, and the backdrop appears on the
                // component's next render.
                await this.TAC.ShowAsync();
                this._isBackdropVisible = true;
            }
        }

        public async Task CloseEditor()
        {
            if (this.TAC != null)
            {
                // OnClose is raised before the panel is hidden, so the parent hears about every
                // close: a backdrop click, the Close button or a successful Save.
                await this.OnClose.InvokeAsync();
                await this.TAC.HideAsync();
                this._isBackdropVisible = false;
            }
        }

        private async Task Save()
        {
            // Cancel starts false, so the editor closes unless an OnSave handler sets it to true,
            // for example when the edited item fails validation.
            var args = new CancelEventArgs()
            {
                Cancel = false
            };

            await this.OnSave.InvokeAsync(args);
            if (args.Cancel)
            {
                return;
            }

            // Closing here also raises OnClose, so a parent handling both events sees OnSave
            // followed by OnClose.
            await this.CloseEditor();
        }

        
        // Build the render tree using C# (code generation instead of razor compilation)
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Backdrop only rendered/available when animating
            if (this._isBackdropVisible) {
                // Covers the whole viewport at z-index 300, under the panel's 1000, so clicks
                // outside the panel land here and close the editor.
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "style", "position:fixed;  inset:0; background:rgba(0,0,0,0.5); z-index: 300;");
                __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.CloseEditor));
                __builder.CloseElement();
            }
            
            __builder.OpenComponent<TelerikAnimationContainer>(3);
            __builder.AddComponentParameter(4, "AnimationType", AnimationType.PushRight);
            // Fixed to the top right at full viewport height, so the panel stays in place while
            // the page behind it scrolls.
            __builder.AddComponentParameter(5, "ParentInlineStyle", "z-index:1000; position:fixed; top:0; right:0; height:100vh;");
            __builder.AddAttribute(6, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "grid-editor-container");
                __builder2.OpenElement(9, "div");
                __builder2.AddAttribute(10, "class", "grid-editor-header");
                __builder2.OpenElement(11, "h2");
                __builder2.AddAttribute(12, "class", "mb-4 border-bottom");
                __builder2.AddContent(13, Header);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(14, "\n    ");
                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "class", "grid-editor-content");
                __builder2.AddContent(17, Content);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(18, "\n    ");
                __builder2.OpenElement(19, "div");
                __builder2.AddAttribute(20, "class", "grid-editor-buttons");
                __builder2.OpenComponent<TelerikButton>(21);
                __builder2.AddComponentParameter(22, "Id", "grid-editor-save");
                __builder2.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Save));
                __builder2.AddComponentParameter(24, "ThemeColor", _themeColor);
                __builder2.AddComponentParameter(25, "Enabled", _saveEnabled);
                __builder2.AddAttribute(26, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(27, "Save");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(28, "\n      ");
                __builder2.OpenComponent<TelerikButton>(29);
                __builder2.AddComponentParameter(30, "Id", "grid-editor-close");
                __builder2.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
                __builder2.AddAttribute(32, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(33, "Close");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            // Stores the container instance so OpenEditor and CloseEditor can call its show and
            // hide methods.
            __builder.AddComponentReferenceCapture(34, (__value) => {
                this.TAC = (TelerikAnimationContainer)__value;
            });
            __builder.CloseComponent();            
        }
    }
}
