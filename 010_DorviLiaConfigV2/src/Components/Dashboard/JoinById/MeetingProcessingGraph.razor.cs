/*
 * Draws a smoothed line chart of meeting processing time in seconds against ModifiedAt, on a date
 * axis with an hourly base unit and a value axis starting at zero. The chart animates only on its
 * first render, because every render afterwards clears _animateChart and later renders pass
 * Transitions false. After the first render the component hands a DotNetObjectReference to the JS
 * function registerResizeHandler, which can then call OnWindowResize to redraw the chart. Dispose
 * releases that reference.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Dashboard.JoinById;

[Authorize(Policy = "ConfigAccess")]
public class MeetingProcessingGraph : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;

    // Fields
    private bool _animateChart = true;
    /// <summary>
    /// This is null until the reference capture at the end of the chart runs after the first
    /// render, which is why OnWindowResize uses ?..
    /// </summary>
    private TelerikChart? _chart;
    private DotNetObjectReference<MeetingProcessingGraph>? _dotNetRef;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikChart>(0);
        __builder.AddComponentParameter(1, "Transitions", _animateChart);
        __builder.AddComponentParameter(2, "Height", "300px");
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<ChartSeriesItems>(4);
            __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<ChartSeries>(6);
                __builder3.AddComponentParameter(7, "Type", ChartSeriesType.Line);
                __builder3.AddComponentParameter(8, "Style", ChartSeriesStyle.Smooth);
                __builder3.AddComponentParameter(9, "Color", "royalblue");
                __builder3.AddComponentParameter(10, "Name", "Time (s)");
                __builder3.AddComponentParameter(11, "Data", Data);
                // Field and CategoryField name MeetingJbidProcessingTimeViewModel properties as
                // strings, so renaming those properties is not caught at compile time.
                __builder3.AddComponentParameter(12, "Field", "JbidProcessingTimeSeconds");
                __builder3.AddComponentParameter(13, "CategoryField", "ModifiedAt");
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(14, "\n\n  ");
            __builder2.OpenComponent<ChartValueAxes>(15);
            __builder2.AddAttribute(16, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<ChartValueAxis>(17);
                __builder3.AddComponentParameter(18, "Min", 0d);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(19, "\n\n  ");
            __builder2.OpenComponent<ChartCategoryAxes>(20);
            __builder2.AddAttribute(21, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<ChartCategoryAxis>(22);
                // With a date category axis and an hourly base unit, points whose ModifiedAt falls
                // in the same hour share one category.
                __builder3.AddComponentParameter(23, "BaseUnit", ChartCategoryAxisBaseUnit.Hours);
                __builder3.AddComponentParameter(24, "Type", ChartCategoryAxisType.Date);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(25, "\n\n  ");
            __builder2.OpenComponent<ChartTitle>(26);
            __builder2.AddComponentParameter(27, "Text", "Meeting Processing Time (Sampled)");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(28, "\n\n  ");
            __builder2.OpenComponent<ChartTooltip>(29);
            __builder2.AddComponentParameter(30, "Visible", true);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(31, "\n\n  ");
            __builder2.OpenComponent<ChartLegend>(32);
            __builder2.AddComponentParameter(33, "Position", ChartLegendPosition.Top);
            __builder2.CloseComponent();
        }));
        __builder.AddComponentReferenceCapture(34, (__value) => _chart = (TelerikChart)__value);
        __builder.CloseComponent();
    }

    [Parameter]
    public required List<MeetingJbidProcessingTimeViewModel> Data { get; set; }
    protected override async Task
    OnAfterRenderAsync(bool firstRender)
    {
        _animateChart = false;

        if (firstRender)
        {
            // The reference is created only on the first render, so exactly one reference is
            // registered with JS for the component's lifetime.
            _dotNetRef = DotNetObjectReference.Create(this);
            await Js.InvokeVoidAsync("registerResizeHandler", _dotNetRef);
        }
    }

    public void Dispose()
    {
        // Disposing the reference releases it, so JS calls made through it can no longer reach
        // this component.
        _dotNetRef?.Dispose();
    }

    [JSInvokable]
    public void OnWindowResize()
    {
        // Refresh redraws the chart at the new size. StateHasChanged goes through InvokeAsync
        // because this method is entered from a JS call, not from the renderer's own context.
        _chart?.Refresh();
        InvokeAsync(StateHasChanged);
    }
}
