// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// TelerikChart draws its line and area series as SVG with a title, a legend and point tooltips.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.DataSource.Extensions;

namespace Telerik.Blazor.Components
{
    public class ChartLegendItemClickEventArgs
    {
        public int SeriesIndex { get; set; }
        public string? Text { get; set; }
    }

    public class ChartSeriesTooltipTemplatePoint
    {
        public object? Value { get; set; }
        public object? Category { get; set; }
        public string FormattedValue { get; set; } = "";
        public string? SeriesName { get; set; }
    }

    /// <summary>A chart part that tells the chart around it its settings.</summary>
    public abstract class ChartPart : ComponentBase
    {
        [CascadingParameter] internal TelerikChart? Chart { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
    }

    public class ChartSeriesItems : ChartPart { }
    public class ChartValueAxes : ChartPart { }
    public class ChartCategoryAxes : ChartPart { }

    public class ChartTitle : ChartPart
    {
        [Parameter] public string? Text { get; set; }

        protected override void OnInitialized() => Chart?.AddPart(this);
    }

    public class ChartLegend : ChartPart
    {
        [Parameter] public ChartLegendPosition Position { get; set; } = ChartLegendPosition.Bottom;

        protected override void OnInitialized() => Chart?.AddPart(this);
    }

    public class ChartTooltip : ChartPart
    {
        [Parameter] public bool Visible { get; set; }
        [Parameter] public RenderFragment<object>? Template { get; set; }

        protected override void OnInitialized() => Chart?.AddPart(this);
    }

    public class ChartValueAxis : ChartPart
    {
        [Parameter] public object? Min { get; set; }

        protected override void OnInitialized() => Chart?.AddPart(this);
    }

    public class ChartCategoryAxis : ChartPart
    {
        [Parameter] public ChartCategoryAxisType Type { get; set; }
        [Parameter] public ChartCategoryAxisBaseUnit BaseUnit { get; set; }

        protected override void OnInitialized() => Chart?.AddPart(this);

        internal string? Format => Type == ChartCategoryAxisType.Date
            ? (BaseUnit is ChartCategoryAxisBaseUnit.Hours or ChartCategoryAxisBaseUnit.Minutes or ChartCategoryAxisBaseUnit.Seconds ? "HH:mm" : "d")
            : null;
    }

    public class ChartSeries : ChartPart, IDisposable
    {
        [Parameter] public ChartSeriesType Type { get; set; }
        [Parameter] public IEnumerable<object>? Data { get; set; }
        [Parameter] public string? Field { get; set; }
        [Parameter] public string? CategoryField { get; set; }
        [Parameter] public string? Name { get; set; }
        [Parameter] public string? Color { get; set; }
        [Parameter] public ChartSeriesStyle Style { get; set; }
        [Parameter] public bool Visible { get; set; } = true;
        /// <summary>
        /// Aggregate is never read here: every data item becomes its own point, whereas the library
        /// can group items per category with this function, as on a date axis.
        /// </summary>
        [Parameter] public ChartSeriesAggregate Aggregate { get; set; }

        internal bool Stacked { get; set; }

        protected override void OnInitialized() => Chart?.Add(this);

        public void Dispose() => Chart?.Remove(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<ChartSeries>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", ChildContent);
            builder.CloseComponent();
        }
    }

    public class ChartSeriesStack : ComponentBase
    {
        [CascadingParameter] internal ChartSeries? Series { get; set; }
        [Parameter] public bool Enabled { get; set; }

        protected override void OnParametersSet()
        {
            if (Series != null) Series.Stacked = Enabled;
        }
    }

    public class TelerikChart : ComponentBase
    {
        [Parameter] public string? Height { get; set; } = "400px";
        /// <summary>
        /// Transitions is stored but never read, so the chart appears without the animation the
        /// library plays when it first draws.
        /// </summary>
        [Parameter] public bool Transitions { get; set; } = true;
        [Parameter] public EventCallback<ChartLegendItemClickEventArgs> OnLegendItemClick { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        private readonly List<ChartSeries> _series = new();
        private readonly List<ChartPart> _parts = new();
        private string? TitleText => _parts.OfType<ChartTitle>().FirstOrDefault()?.Text;
        private ChartLegendPosition LegendPosition => _parts.OfType<ChartLegend>().FirstOrDefault()?.Position ?? ChartLegendPosition.Bottom;
        private double? ValueMin => _parts.OfType<ChartValueAxis>().FirstOrDefault()?.Min is { } min ? Convert.ToDouble(min, CultureInfo.InvariantCulture) : null;
        private string? CategoryFormat => _parts.OfType<ChartCategoryAxis>().FirstOrDefault()?.Format;

        private RenderFragment<object>? Tooltip => _parts.OfType<ChartTooltip>().FirstOrDefault() is { Visible: true } tooltip
            ? tooltip.Template ?? (p => b => b.AddContent(0, ((ChartSeriesTooltipTemplatePoint)p).FormattedValue))
            : null;

        internal void AddPart(ChartPart part)
        {
            _parts.Add(part);
            StateHasChanged();
        }

        internal void Add(ChartSeries series)
        {
            _series.Add(series);
            StateHasChanged();
        }

        internal void Remove(ChartSeries series)
        {
            _series.Remove(series);
            StateHasChanged();
        }

        /// <summary>Draws the chart again from the series' current data.</summary>
        public void Refresh() => StateHasChanged();

        private static double ToDouble(object? value) => value switch
        {
            null => 0,
            TimeSpan t => t.TotalSeconds,
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
            _ => 0
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            const double w = 1000, h = 300;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-chart");
            builder.AddAttribute(2, "style", Markup.Style(("height", Height), ("display", "flex"), ("flex-direction", "column")));
            builder.OpenComponent<CascadingValue<TelerikChart>>(3);
            builder.AddComponentParameter(4, "Value", this);
            builder.AddComponentParameter(5, "IsFixed", true);
            builder.AddComponentParameter(6, "ChildContent", ChildContent);
            builder.CloseComponent();
            if (TitleText != null)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "k-chart-title");
                builder.AddContent(9, TitleText);
                builder.CloseElement();
            }
            if (LegendPosition == ChartLegendPosition.Top) BuildLegend(builder);

            var shown = _series.Where(s => s.Visible).ToList();
            var values = new List<double[]>();
            double[]? running = null;
            foreach (var series in shown)
            {
                var points = (series.Data ?? Enumerable.Empty<object>()).Select(d => ToDouble(QueryableExtensions.GetValue(d, series.Field ?? ""))).ToArray();
                if (series.Stacked && running != null) points = points.Select((v, i) => v + (i < running.Length ? running[i] : 0)).ToArray();
                if (series.Stacked) running = points;
                values.Add(points);
            }
            double min = ValueMin ?? Math.Min(0, values.SelectMany(v => v).DefaultIfEmpty(0).Min());
            double max = Math.Max(min + 1, values.SelectMany(v => v).DefaultIfEmpty(1).Max());

            builder.OpenElement(10, "svg");
            builder.AddAttribute(11, "viewBox", $"0 0 {w} {h}");
            builder.AddAttribute(12, "preserveAspectRatio", "none");
            builder.AddAttribute(13, "style", "flex: 1 1 auto; width: 100%;");
            for (int s = 0; s < shown.Count; s++)
            {
                var series = shown[s];
                var data = (series.Data ?? Enumerable.Empty<object>()).ToList();
                var points = values[s];
                string Point(int i) => string.Create(CultureInfo.InvariantCulture,
                    $"{(points.Length < 2 ? w / 2 : i * w / (points.Length - 1)):0.#},{h - (points[i] - min) / (max - min) * h:0.#}");
                var line = string.Join(" ", Enumerable.Range(0, points.Length).Select(Point));
                // Any type other than Area, including Column and Bar, is drawn as a polyline in
                // this stub, while the library draws those two as vertical and horizontal bars.
                builder.OpenElement(14, series.Type == ChartSeriesType.Area ? "polygon" : "polyline");
                builder.SetKey(series);
                builder.AddAttribute(15, "points", series.Type == ChartSeriesType.Area && points.Length > 0 ? $"0,{h} {line} {w},{h}" : line);
                builder.AddAttribute(16, "fill", series.Type == ChartSeriesType.Area ? series.Color ?? "currentColor" : "none");
                builder.AddAttribute(17, "fill-opacity", "0.4");
                builder.AddAttribute(18, "stroke", series.Color ?? "currentColor");
                builder.AddAttribute(19, "stroke-width", "2");
                // Smooth only rounds the joins between straight segments and Step is drawn like
                // Normal, while the library draws Smooth as a curve and Step as a staircase.
                builder.AddAttribute(20, "stroke-linejoin", series.Style == ChartSeriesStyle.Smooth ? "round" : "miter");
                builder.CloseElement();
                if (Tooltip == null) continue;
                for (int i = 0; i < points.Length; i++)
                {
                    var coords = Point(i).Split(',');
                    var value = QueryableExtensions.GetValue(data[i], series.Field ?? "");
                    var point = new ChartSeriesTooltipTemplatePoint
                    {
                        Value = value,
                        Category = QueryableExtensions.GetValue(data[i], series.CategoryField ?? ""),
                        FormattedValue = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
                        SeriesName = series.Name
                    };
                    builder.OpenElement(21, "circle");
                    builder.AddAttribute(22, "cx", coords[0]);
                    builder.AddAttribute(23, "cy", coords[1]);
                    builder.AddAttribute(24, "r", "4");
                    builder.AddAttribute(25, "fill", series.Color ?? "currentColor");
                    // The tooltip content is rendered into an SVG title element, so it shows only
                    // as the browser's plain hover text rather than the library's styled popup.
                    builder.OpenElement(26, "title");
                    builder.AddContent(27, Tooltip(point));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // Only the first and last categories of the first series are labelled, whether that
            // series is visible or not, while the library labels the categories along the whole
            // axis.
            var categories = _series.FirstOrDefault()?.Data?.Select(d => QueryableExtensions.GetValue(d, _series[0].CategoryField ?? "")).ToList();
            if (categories is { Count: > 0 })
            {
                string Label(object? c) => c is IFormattable f ? f.ToString(CategoryFormat, CultureInfo.CurrentCulture) : c?.ToString() ?? "";
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "k-chart-category-axis");
                builder.AddAttribute(30, "style", "display: flex; justify-content: space-between;");
                builder.OpenElement(31, "span");
                builder.AddContent(32, Label(categories[0]));
                builder.CloseElement();
                builder.OpenElement(33, "span");
                builder.AddContent(34, Label(categories[^1]));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Left and Right legends are drawn below the chart just like Bottom, whereas the
            // library places them beside the plot area.
            if (LegendPosition != ChartLegendPosition.Top) BuildLegend(builder);
            builder.CloseElement();
        }

        private void BuildLegend(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-chart-legend k-legend-" + LegendPosition.ToString().ToLowerInvariant());
            for (int i = 0; i < _series.Count; i++)
            {
                var index = i;
                var series = _series[i];
                builder.OpenElement(2, "span");
                builder.SetKey(series);
                builder.AddAttribute(3, "class", Markup.Css("k-chart-legend-item", series.Visible ? null : "k-chart-legend-item-hidden"));
                builder.AddAttribute(4, "style", "cursor: pointer; margin-right: 1em;");
                builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => OnLegendItemClick.InvokeAsync(new ChartLegendItemClickEventArgs { SeriesIndex = index, Text = series.Name })));
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "style", $"display: inline-block; width: 1em; height: 0.5em; margin-right: 0.3em; background: {series.Color};");
                builder.CloseElement();
                builder.AddContent(8, series.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
