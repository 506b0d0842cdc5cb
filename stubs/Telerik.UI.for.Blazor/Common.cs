// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// the enums, theme constants, registration and shared rendering helpers of Telerik.Blazor.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Telerik.SvgIcons;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// AddTelerikBlazor returns the collection unchanged in this stub, so it registers nothing;
    /// Telerik UI for Blazor's AddTelerikBlazor adds the services its components depend on.
    /// </summary>
    public static class TelerikServiceCollectionExtensions
    {
        /// <summary>The components keep their state themselves; dialogs come from TelerikRootComponent.</summary>
        public static IServiceCollection AddTelerikBlazor(this IServiceCollection services) => services;
    }
}

namespace Telerik.Blazor
{
    public enum ButtonType { Submit = 0, Button = 1, Reset = 2 }
    public enum LoaderType { Pulsing = 0, InfiniteSpinner = 1, ConvergingSpinner = 2 }
    public enum AnimationType { None = 0, Fade, PushUp, PushDown, PushLeft, PushRight, RevealVertical, SlideUp, SlideDown, SlideLeft, SlideRight, ZoomIn, ZoomOut }
    public enum StackLayoutOrientation { Horizontal = 0, Vertical = 1 }
    public enum StackLayoutHorizontalAlign { Stretch = 0, Left, Center, Right }
    public enum StackLayoutVerticalAlign { Stretch = 0, Top, Middle, Bottom }
    public enum GridLayoutVerticalAlign { Stretch = 0, Top, Middle, Bottom }
    public enum CardActionsLayout { Stretch = 0, Start, Center, End }
    public enum TabStripTabAlignment { Start = 0, Center, End, Stretch, Justify }
    public enum TextAreaResizeMode { Both = 0, None, Vertical, Horizontal, Auto }
    public enum ColorFormat { Hex = 0, Rgb }
    public enum GridEditMode { None = 0, Inline, Incell, Popup }
    public enum GridSelectionMode { None = 0, Single, Multiple }
    public enum GridFilterMode { None = 0, FilterRow, FilterMenu, CheckBoxList }
    public enum FilterMenuType { Menu = 0, CheckBoxList }
    public enum SortMode { Single = 0, Multiple }
    public enum GridScrollMode { Scrollable = 0, Virtual }
    public enum PagerInputType { Buttons = 0, Input }
    public enum PagerPosition { Bottom = 0, Top, Both }
    public enum GridRowDropPosition { Over = 0, Before, After }
    public enum ChartSeriesType { Line = 0, Area, Column, Bar }
    public enum ChartSeriesStyle { Normal = 0, Smooth, Step }
    public enum ChartSeriesAggregate { None = 0, Sum, Avg, Min, Max, Count }
    public enum ChartCategoryAxisType { Category = 0, Date }
    public enum ChartCategoryAxisBaseUnit { Fit = 0, Milliseconds, Seconds, Minutes, Hours, Days, Weeks, Months, Years }
    public enum ChartLegendPosition { Top = 0, Bottom, Left, Right, Custom }

    public static class ThemeConstants
    {
        public static class Button
        {
            /// <summary>
            /// This stub defines only the base and primary colors, while the library's ThemeColor
            /// also offers others, such as secondary, success and error.
            /// </summary>
            public static class ThemeColor
            {
                public const string Base = "base";
                public const string Primary = "primary";
            }
        }

        public static class Form
        {
            public static class Size
            {
                public const string Small = "sm";
                public const string Medium = "md";
                public const string Large = "lg";
            }
        }

        public static class Loader
        {
            public static class Size
            {
                public const string Small = "sm";
                public const string Medium = "md";
                public const string Large = "lg";
            }
        }

        public static class Switch
        {
            public static class Size
            {
                public const string Small = "sm";
                public const string Medium = "md";
                public const string Large = "lg";
            }
        }
    }

    /// <summary>Shared markup pieces of the components.</summary>
    internal static class Markup
    {
        public static string Css(params string?[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

        public static string Style(params (string Name, string? Value)[] parts) =>
            string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p.Value)).Select(p => $"{p.Name}: {p.Value};"));

        /// <summary>Renders an icon given as an ISvgIcon or as a font icon name.</summary>
        public static void Icon(RenderTreeBuilder builder, object? icon, string? size = null, string? themeColor = null, string? cssClass = null)
        {
            if (icon is ISvgIcon svg)
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", Css("k-icon k-svg-icon", "k-svg-i-" + svg.Name, size == null ? null : "k-icon-" + size, themeColor == null ? null : "k-color-" + themeColor, cssClass));
                builder.OpenElement(2, "svg");
                builder.AddAttribute(3, "viewBox", svg.ViewBox);
                builder.AddAttribute(4, "aria-hidden", "true");
                builder.AddAttribute(5, "width", "1em");
                builder.AddAttribute(6, "height", "1em");
                builder.AddMarkupContent(7, svg.Content);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (icon != null)
            {
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", Css("k-icon k-font-icon", "k-i-" + icon, size == null ? null : "k-icon-" + size, themeColor == null ? null : "k-color-" + themeColor, cssClass));
                builder.CloseElement();
            }
        }

        /// <summary>Opens an element with a class, a style and the caller's own attributes.</summary>
        public static void Open(RenderTreeBuilder builder, string tag, string? cssClass, string? style, IReadOnlyDictionary<string, object>? attributes)
        {
            builder.OpenElement(0, tag);
            builder.AddMultipleAttributes(1, attributes);
            if (!string.IsNullOrEmpty(cssClass)) builder.AddAttribute(2, "class", Css(cssClass, attributes != null && attributes.TryGetValue("class", out var c) ? c?.ToString() : null));
            if (!string.IsNullOrEmpty(style)) builder.AddAttribute(3, "style", Css(style, attributes != null && attributes.TryGetValue("style", out var s) ? s?.ToString() : null));
        }
    }
}

namespace Telerik.Blazor.Components
{
    public enum NotificationHorizontalPosition { Left = 0, Center, Right }
    public enum NotificationVerticalPosition { Top = 0, Bottom }
}
