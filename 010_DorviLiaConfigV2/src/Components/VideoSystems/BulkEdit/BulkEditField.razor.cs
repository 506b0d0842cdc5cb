/*
 * Wraps a single bulk-edit field, holding its title, an optional unsupported-device warning flag
 * and child content. Its Apply checkbox state is two-way bindable through the Apply and
 * ApplyChanged pair.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace DorviLia.ConfigV2.Components.VideoSystems.BulkEdit
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class BulkEditField : ComponentBase
    {
        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public bool Apply { get; set; }

        [Parameter]
        public EventCallback<bool> ApplyChanged { get; set; }

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        [Parameter]
        public bool ShowUnsupportedWarning { get; set; }

        /// <summary>
        /// Stores the value locally before notifying the parent, so this component's own state
        /// already matches the checkbox while the callback runs.
        /// </summary>
        private async Task OnApplyChanged(bool value)
        {
            Apply = value;
            await ApplyChanged.InvokeAsync(value);
        }
    }
}
