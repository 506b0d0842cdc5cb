/*
 * Chart component for the calendar sync iteration metrics passed in by its parent, redrawn when
 * the browser window resizes. On first render it registers a .NET reference with
 * registerResizeHandler, and Dispose releases it.
 */
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;
using Telerik.Blazor;

namespace DorviLia.ConfigV2.Components.Dashboard.Shared
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class CalendarSyncIterationsGraph : ComponentBase, IDisposable
    {
        [Parameter]
        public required List<CalendarSyncIterationMetricsViewModel> Data { get; set; }

        [Inject]
        private IJSRuntime Js { get; set; }

        private bool _animateChart = true;
        private TelerikChart _chart;
        private DotNetObjectReference<CalendarSyncIterationsGraph> _dotNetRef;


        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Cleared after every render, so it is true only for the first render.
            _animateChart = false;

            if (firstRender)
            {
                _dotNetRef = DotNetObjectReference.Create(this);
                await Js.InvokeVoidAsync("registerResizeHandler", _dotNetRef);
            }
        }

        public void Dispose()
        {
            _dotNetRef?.Dispose();
        }

        [JSInvokable]
        public void OnWindowResize()
        {
            // This is called from JavaScript outside the renderer's context, so the re-render is
            // queued with InvokeAsync. _chart may still be null if the chart reference is not yet
            // set.
            _chart?.Refresh();
            InvokeAsync(StateHasChanged);
        }
    }
}
