using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DorviLia.ConfigV2.Components.Utils
{
    /// <summary>
    /// A chevron icon that can animate to another orientation
    /// This is a programmatic equivalent of
    /// 
    ///    <div class="expand-comp" style=@GetStyle() @onclick=@OnClick>
    ///      <TelerikSvgIcon Icon=@SvgIcon.ChevronDown>
    ///      </TelerikSvgIcon>
    ///    </div>
    /// 
    /// </summary>
    [Authorize(Policy = "ConfigAccess")]
    public class ExpandIcon : ComponentBase
    {
        [Parameter] public bool Expanded { get; set; }
        [Parameter] public EventCallback OnClick { get; set; }

        // Build the render tree using C# (code generation instead of razor compilation)
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Sequence numbers must stay fixed literals, because Blazor's diffing matches elements
            // by them between renders.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "expand-comp");
            __builder.AddAttribute(2, "style", GetStyle());
            // With no OnClick delegate from the parent, a click does nothing.
            __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikSvgIcon>(4);
            __builder.AddComponentParameter(5, "Icon", Telerik.SvgIcons.SvgIcon.ChevronDown);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        private string GetStyle()
        {
            // Collapsed leaves the chevron pointing down; expanded turns it 180 degrees to point
            // up.
            if (!Expanded)
            {
                return "";
            }
            return "transform: rotate(180deg);"; 
        }
    }
}
