/*
 * Chart component that draws the calendar sync iteration metrics passed in by its parent and lets
 * legend clicks switch between two series. On first render it passes a .NET reference to the
 * JavaScript function registerResizeHandler, so browser resizes call OnWindowResize to redraw the
 * chart. Dispose releases that reference.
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
    public partial class CalendarApiErrorsGraph : ComponentBase, IDisposable
    {
        [Parameter]
        public required List<CalendarSyncIterationMetricsViewModel> Data { get; set; }

        [Inject]
        private IJSRuntime Js { get; set; }

        private bool _animateChart = true;
        private bool _showSuccesses = true;
        private bool _showErrors = true;
        private TelerikChart _chart;
        private DotNetObjectReference<CalendarApiErrorsGraph> _dotNetRef;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Cleared after every render, so it is true only while the first render is built.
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
            _chart?.Refresh();
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Keeps at least one series visible. From the starting state with both shown, clicking
        /// item 0 leaves only _showSuccesses set, and clicking it again restores both. Clicking
        /// item 1 while _showErrors is off switches to only _showErrors.
        /// </summary>
        private void OnLegendClickHandler(ChartLegendItemClickEventArgs args)
        {
            if (args.SeriesIndex == 0)
            {
                if (_showSuccesses)
                {
                    _showErrors = !_showErrors;
                }
                else
                {
                    _showSuccesses = true;
                    _showErrors = false;
                }
            }
            else if (args.SeriesIndex == 1)
            {
                if (_showErrors)
                {
                    _showSuccesses = !_showSuccesses;
                }
                else
                {
                    _showErrors = true;
                    _showSuccesses = false;
                }
            }
        }
    }
}
