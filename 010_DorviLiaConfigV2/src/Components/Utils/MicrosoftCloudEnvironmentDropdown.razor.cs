/*
 * Renders a labelled Telerik dropdown for picking a GraphEnvironment from the options in
 * MicrosoftCloudEnvironmentHelper, showing each option's Text and binding its Value. The component
 * keeps no selection of its own. It shows the Value parameter and reports picks through
 * ValueChanged, so a parent is expected to bind it two-way. After the first render it can also
 * send the starting Value up once, so a parent whose user never touches the control still receives
 * a value.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Integrations.MicrosoftGraph;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class MicrosoftCloudEnvironmentDropdown : ComponentBase
    {
        [Parameter]
        public string Id { get; set; } = "certificate-cloud-environment";

        [Parameter]
        public string Label { get; set; } = "Microsoft cloud type";

        [Parameter]
        public string Class { get; set; } = "mb-4";

        [Parameter]
        public GraphEnvironment Value { get; set; }

        [Parameter]
        public EventCallback<GraphEnvironment> ValueChanged { get; set; }

        /// <summary>When true, calls ValueChanged once after first render so the parent always gets the initial value.</summary>
        [Parameter]
        public bool ReturnInitialValue { get; set; } = true;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Returns early on every later render, when ReturnInitialValue is off, or when no
            // parent handler is attached, so the initial value is sent at most once.
            if (!firstRender || !this.ReturnInitialValue || !this.ValueChanged.HasDelegate)
            {
                return;
            }

            await this.ValueChanged.InvokeAsync(this.Value);
        }

        private async Task OnValueChanged(GraphEnvironment selectedValue)
        {
            // Re-selecting the current environment raises no event, so the parent's handler does
            // not run again for an unchanged value.
            if (Value == selectedValue)
            {
                return;
            }

            // Value itself is not changed here; it follows the selection only when the parent
            // updates the bound value and passes it back in.
            await ValueChanged.InvokeAsync(selectedValue);
        }


        // Build the render tree using C# (code generation instead of razor compilation)
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", Class);
            __builder.OpenElement(2, "label");
            // Matches the dropdown's Id, which ties the label to it.
            __builder.AddAttribute(3, "for", Id);
            __builder.AddAttribute(4, "class", "k-label k-form-label");
            __builder.AddContent(5, Label);
            __builder.CloseElement();
            __builder.AddMarkupContent(6, "\n  ");
            __builder.OpenComponent<TelerikDropDownList<MicrosoftCloudEnvironmentOption, GraphEnvironment>>(7);
            __builder.AddComponentParameter(8, "Id", Id);
            __builder.AddComponentParameter(9, "Data", MicrosoftCloudEnvironmentHelper.Options);
            __builder.AddComponentParameter(10, "ValueField", "Value");
            __builder.AddComponentParameter(11, "TextField", "Text");
            __builder.AddComponentParameter(12, "Value", Value);
            __builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<GraphEnvironment>(this, this.OnValueChanged));
            // Points at the bound Value property, the expression that Blazor input components use
            // to link the value to form validation.
            __builder.AddComponentParameter(14, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<GraphEnvironment>>)(() => Value));
            __builder.AddAttribute(15, "DropDownListSettings", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<DropDownListPopupSettings>(16);
                __builder2.AddComponentParameter(17, "Height", "auto");
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }
}
