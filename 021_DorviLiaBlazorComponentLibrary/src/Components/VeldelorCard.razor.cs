/*
 * Gives the card three optional content slots (top, body and button), an extra CSS class string,
 * and First and Last flags that default to false.
 */
using Microsoft.AspNetCore.Components;

namespace DorviLia.BlazorComponentLibrary.Components
{
    public partial class VeldelorCard : ComponentBase
    {
        [Parameter]
        public RenderFragment CardTop { get; set; }
        [Parameter]
        public RenderFragment CardBody { get; set; }
        [Parameter]
        public RenderFragment CardButton { get; set; }
        [Parameter]
        public string Class { get; set; } = string.Empty;
        [Parameter]
        public bool First { get; set; } = false;
        [Parameter]
        public bool Last { get; set; } = false;

    }
}
