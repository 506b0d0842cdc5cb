// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// buttons, icons, cards, layouts, windows, tabs, wizard, loaders, notifications and dialogs, as plain HTML.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.SvgIcons;

namespace Telerik.Blazor.Components
{
    /// <summary>A component with child content and the caller's own HTML attributes.</summary>
    public abstract class TelerikContentComponent : ComponentBase
    {
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? AdditionalAttributes { get; set; }

        /// <summary>Renders a div with the given class and the child content.</summary>
        protected void RenderBox(RenderTreeBuilder builder, string cssClass, string? style = null, RenderFragment? content = null)
        {
            Markup.Open(builder, "div", Markup.Css(cssClass, Class), style, AdditionalAttributes);
            builder.AddContent(10, content ?? ChildContent);
            builder.CloseElement();
        }
    }

    public class TelerikButton : TelerikContentComponent
    {
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
        [Parameter] public object? Icon { get; set; }
        [Parameter] public string? ThemeColor { get; set; } = "base";
        [Parameter] public string? FillMode { get; set; } = "solid";
        [Parameter] public string? Size { get; set; } = "md";
        [Parameter] public string? Rounded { get; set; } = "md";
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public string? Id { get; set; }
        [Parameter] public string? Title { get; set; }
        [Parameter] public string? AriaLabel { get; set; }
        [Parameter] public ButtonType ButtonType { get; set; } = ButtonType.Submit;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Markup.Open(builder, "button", Markup.Css("k-button", $"k-button-{FillMode}", $"k-button-{FillMode}-{ThemeColor}", $"k-button-{Size}", $"k-rounded-{Rounded}", Class), null, AdditionalAttributes);
            builder.AddAttribute(11, "type", ButtonType.ToString().ToLowerInvariant());
            builder.AddAttribute(12, "id", Id);
            builder.AddAttribute(13, "title", Title);
            builder.AddAttribute(14, "aria-label", AriaLabel);
            builder.AddAttribute(15, "disabled", !Enabled);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnClick.InvokeAsync(e)));
            Markup.Icon(builder, Icon);
            if (ChildContent != null)
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "k-button-text");
                builder.AddContent(19, ChildContent);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class TelerikSvgIcon : ComponentBase
    {
        [Parameter] public ISvgIcon? Icon { get; set; }
        [Parameter] public string? Size { get; set; }
        [Parameter] public string? ThemeColor { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter] public string? Variant { get; set; }
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", Markup.Css("k-svg-icon-host", Variant == null ? null : "k-icon-" + Variant));
            if (OnClick.HasDelegate) builder.AddAttribute(2, "onclick", OnClick);
            Markup.Icon(builder, Icon, Size, ThemeColor, Class);
            builder.CloseElement();
        }
    }

    public class TelerikIcon : ComponentBase
    {
        [Parameter] public object? Icon { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => Markup.Icon(builder, Icon);
    }

    public class TelerikLoader : ComponentBase
    {
        [Parameter] public LoaderType Type { get; set; }
        [Parameter] public string? Size { get; set; } = "md";
        [Parameter] public string? ThemeColor { get; set; } = "primary";
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public string? Class { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible) return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Markup.Css("k-loader", "k-loader-" + Type.ToString().ToLowerInvariant(), "k-loader-" + Size, "k-loader-" + ThemeColor, Class));
            builder.AddAttribute(2, "role", "status");
            builder.AddAttribute(3, "aria-label", "Loading");
            for (int i = 0; i < 3; i++)
            {
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "class", "k-loader-segment");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class TelerikLoaderContainer : ComponentBase
    {
        [Parameter] public bool Visible { get; set; } = true;
        /// <summary>Shown in place of the default loader and label.</summary>
        [Parameter] public RenderFragment? Template { get; set; }
        /// <summary>
        /// The label is a fixed constant in this stub, whereas Telerik's loader container takes it
        /// as a Text parameter.
        /// </summary>
        private const string Text = "Loading...";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible) return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-loader-container k-loader-container-md k-loader-top");
            if (Template != null)
            {
                builder.AddContent(6, Template);
            }
            else
            {
                builder.OpenComponent<TelerikLoader>(2);
                builder.CloseComponent();
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "k-loader-container-label");
                builder.AddContent(5, Text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class TelerikProgressBar : ComponentBase
    {
        [Parameter] public double Value { get; set; }
        [Parameter] public double Max { get; set; } = 100;
        [Parameter] public bool Indeterminate { get; set; }
        [Parameter] public string? Class { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "progress");
            builder.AddAttribute(1, "class", Markup.Css("k-progressbar", Indeterminate ? "k-progressbar-indeterminate" : null, Class));
            builder.AddAttribute(2, "max", Max.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!Indeterminate) builder.AddAttribute(3, "value", Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.CloseElement();
        }
    }

    public class TelerikChip : ComponentBase
    {
        [Parameter] public string? Text { get; set; }
        [Parameter] public object? Icon { get; set; }
        [Parameter] public string? ThemeColor { get; set; } = "base";
        [Parameter] public string? Size { get; set; } = "md";
        [Parameter] public bool Removable { get; set; }
        private bool Visible { get; set; } = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible) return;
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", Markup.Css("k-chip", "k-chip-" + Size, "k-chip-solid-" + ThemeColor));
            Markup.Icon(builder, Icon);
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "k-chip-label");
            builder.AddContent(4, Text);
            builder.CloseElement();
            if (Removable)
            {
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "k-chip-remove-action");
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => Visible = false));
                Markup.Icon(builder, SvgIcon.X);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class TelerikCard : TelerikContentComponent
    {
        [Parameter] public string? Width { get; set; }
        [Parameter] public string? Height { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => RenderBox(builder, "k-card", Markup.Style(("width", Width), ("height", Height)));
    }

    public class CardHeader : TelerikContentComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) => RenderBox(builder, "k-card-header");
    }

    public class CardBody : TelerikContentComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) => RenderBox(builder, "k-card-body");
    }

    public class CardTitle : TelerikContentComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) => RenderBox(builder, "k-card-title");
    }

    public class CardFooter : TelerikContentComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) => RenderBox(builder, "k-card-footer");
    }

    public class CardActions : TelerikContentComponent
    {
        [Parameter] public CardActionsLayout Layout { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            RenderBox(builder, "k-card-actions k-actions-" + Layout.ToString().ToLowerInvariant());
    }

    public class TelerikStackLayout : TelerikContentComponent
    {
        [Parameter] public StackLayoutOrientation Orientation { get; set; }
        [Parameter] public string? Spacing { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public string? Height { get; set; }
        [Parameter] public StackLayoutHorizontalAlign HorizontalAlign { get; set; }
        [Parameter] public StackLayoutVerticalAlign VerticalAlign { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            bool horizontal = Orientation == StackLayoutOrientation.Horizontal;
            string Align(string value) => value switch { "Left" or "Top" => "flex-start", "Right" or "Bottom" => "flex-end", "Middle" or "Center" => "center", _ => "stretch" };
            RenderBox(builder, "k-stack-layout " + (horizontal ? "k-hstack" : "k-vstack"), Markup.Style(
                ("display", "flex"), ("flex-direction", horizontal ? "row" : "column"), ("gap", Spacing), ("width", Width), ("height", Height),
                (horizontal ? "justify-content" : "align-items", Align(HorizontalAlign.ToString())),
                (horizontal ? "align-items" : "justify-content", Align(VerticalAlign.ToString()))));
        }
    }

    public class TelerikGridLayout : TelerikContentComponent
    {
        [Parameter] public RenderFragment? GridLayoutColumns { get; set; }
        [Parameter] public RenderFragment? GridLayoutRows { get; set; }
        [Parameter] public RenderFragment? GridLayoutItems { get; set; }
        [Parameter] public string? ColumnSpacing { get; set; }
        [Parameter] public string? RowSpacing { get; set; }
        [Parameter] public GridLayoutVerticalAlign VerticalAlign { get; set; }

        internal List<string?> Columns { get; } = new();
        internal List<string?> Rows { get; } = new();

        internal void Changed() => StateHasChanged();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<TelerikGridLayout>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(0, GridLayoutColumns);
                b.AddContent(1, GridLayoutRows);
                RenderBox(b, "k-grid-layout", Markup.Style(("display", "grid"),
                    ("grid-template-columns", Columns.Count > 0 ? string.Join(" ", Columns.Select(c => c ?? "1fr")) : null),
                    ("grid-template-rows", Rows.Count > 0 ? string.Join(" ", Rows.Select(r => r ?? "auto")) : null),
                    ("column-gap", ColumnSpacing), ("row-gap", RowSpacing),
                    ("align-items", VerticalAlign == GridLayoutVerticalAlign.Stretch ? "stretch" : VerticalAlign.ToString().ToLowerInvariant())), GridLayoutItems);
            }));
            builder.CloseComponent();
        }
    }

    public class GridLayoutColumn : ComponentBase
    {
        [CascadingParameter] internal TelerikGridLayout? Layout { get; set; }
        [Parameter] public string? Width { get; set; }

        protected override void OnInitialized()
        {
            Layout?.Columns.Add(Width);
            Layout?.Changed();
        }
    }

    public class GridLayoutRow : ComponentBase
    {
        [CascadingParameter] internal TelerikGridLayout? Layout { get; set; }
        [Parameter] public string? Height { get; set; }

        protected override void OnInitialized()
        {
            Layout?.Rows.Add(Height);
            Layout?.Changed();
        }
    }

    public class GridLayoutItem : TelerikContentComponent
    {
        [Parameter] public int? Row { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            RenderBox(builder, "k-grid-layout-item", Markup.Style(("grid-row", Row?.ToString())));
    }

    public class TelerikTileLayout : TelerikContentComponent
    {
        [Parameter] public RenderFragment? TileLayoutItems { get; set; }
        [Parameter] public int Columns { get; set; } = 1;
        [Parameter] public string? ColumnWidth { get; set; }
        [Parameter] public string? RowHeight { get; set; }
        /// <summary>
        /// Reorderable and Resizable have no effect in this stub, unlike Telerik's tile layout,
        /// which lets users drag tiles to reorder or resize them when these are set.
        /// </summary>
        [Parameter] public bool Reorderable { get; set; }
        [Parameter] public bool Resizable { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            RenderBox(builder, "k-tilelayout", Markup.Style(("display", "grid"), ("gap", "16px"),
                ("grid-template-columns", $"repeat({Columns}, {ColumnWidth ?? "1fr"})"), ("grid-auto-rows", RowHeight)), TileLayoutItems);
    }

    public class TileLayoutItem : ComponentBase
    {
        [Parameter] public string? HeaderText { get; set; }
        [Parameter] public RenderFragment? HeaderTemplate { get; set; }
        [Parameter] public RenderFragment? Content { get; set; }
        [Parameter] public int RowSpan { get; set; } = 1;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-tilelayout-item k-card");
            builder.AddAttribute(2, "style", $"grid-row-end: span {RowSpan};");
            if (HeaderTemplate != null || HeaderText != null)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "k-tilelayout-item-header k-card-header");
                if (HeaderTemplate != null) builder.AddContent(5, HeaderTemplate);
                else builder.AddContent(6, HeaderText);
                builder.CloseElement();
            }
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "k-tilelayout-item-body k-card-body");
            builder.AddContent(9, Content);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class TelerikAppBar : TelerikContentComponent
    {
        [Parameter] public string? ThemeColor { get; set; } = "light";

        protected override void BuildRenderTree(RenderTreeBuilder builder) => RenderBox(builder, "k-appbar k-appbar-" + ThemeColor, "display: flex; align-items: center;");
    }

    public class AppBarSection : TelerikContentComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) => RenderBox(builder, "k-appbar-section");
    }

    public class AppBarSpacer : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "k-appbar-spacer");
            builder.AddAttribute(2, "style", "flex: 1 1 auto;");
            builder.CloseElement();
        }
    }

    /// <summary>Renders its title, content, footer and actions while Visible; Close and the overlay hide it.</summary>
    public class TelerikWindow : ComponentBase
    {
        [Parameter] public bool Visible { get; set; }
        [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
        [Parameter] public bool Modal { get; set; }
        [Parameter] public bool CloseOnOverlayClick { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public RenderFragment? WindowTitle { get; set; }
        [Parameter] public RenderFragment? WindowContent { get; set; }
        [Parameter] public RenderFragment? WindowFooter { get; set; }
        [Parameter] public RenderFragment? WindowActions { get; set; }

        internal async Task CloseAsync()
        {
            Visible = false;
            await VisibleChanged.InvokeAsync(false);
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible) return;
            if (Modal)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "k-overlay");
                if (CloseOnOverlayClick) builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, CloseAsync));
                builder.CloseElement();
            }
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", Modal ? "k-window k-window-modal" : "k-window");
            builder.AddAttribute(5, "role", "dialog");
            builder.AddAttribute(6, "style", Markup.Style(("width", Width)));
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "k-window-titlebar");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "k-window-title");
            builder.AddContent(11, WindowTitle);
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "k-window-titlebar-actions");
            builder.OpenComponent<CascadingValue<TelerikWindow>>(14);
            builder.AddComponentParameter(15, "Value", this);
            builder.AddComponentParameter(16, "IsFixed", true);
            builder.AddComponentParameter(17, "ChildContent", WindowActions);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "k-window-content");
            builder.AddContent(20, WindowContent);
            builder.CloseElement();
            if (WindowFooter != null)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "k-window-actions");
                builder.AddContent(23, WindowFooter);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class WindowAction : ComponentBase
    {
        [CascadingParameter] internal TelerikWindow? Window { get; set; }
        [Parameter] public string? Name { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "k-button k-button-flat k-window-titlebar-action");
            builder.AddAttribute(3, "title", Name);
            if (Name == "Close" && Window != null) builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, Window.CloseAsync));
            Markup.Icon(builder, Name == "Close" ? SvgIcon.X : Name?.ToLowerInvariant());
            builder.CloseElement();
        }
    }

    public class TelerikTabStrip : TelerikContentComponent
    {
        [Parameter] public string? ActiveTabId { get; set; }
        [Parameter] public EventCallback<string> ActiveTabIdChanged { get; set; }
        [Parameter] public string? Height { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public bool PersistTabContent { get; set; }
        [Parameter] public TabStripTabAlignment TabAlignment { get; set; }

        internal List<TabStripTab> Tabs { get; } = new();

        internal void Add(TabStripTab tab)
        {
            Tabs.Add(tab);
            StateHasChanged();
        }

        private string TabId(TabStripTab tab) => tab.Id ?? Tabs.IndexOf(tab).ToString();

        internal bool IsActive(TabStripTab tab)
        {
            var active = Tabs.FirstOrDefault(t => TabId(t) == ActiveTabId) ?? Tabs.FirstOrDefault(t => !t.Disabled);
            return active == tab;
        }

        private async Task Select(TabStripTab tab)
        {
            ActiveTabId = TabId(tab);
            await ActiveTabIdChanged.InvokeAsync(ActiveTabId);
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            RenderBox(builder, "k-tabstrip", Markup.Style(("width", Width), ("height", Height)), b =>
            {
                b.OpenElement(0, "ul");
                b.AddAttribute(1, "class", "k-tabstrip-items k-tabstrip-items-" + TabAlignment.ToString().ToLowerInvariant());
                b.AddAttribute(2, "role", "tablist");
                foreach (var tab in Tabs)
                {
                    b.OpenElement(3, "li");
                    b.SetKey(tab);
                    b.AddAttribute(4, "class", Markup.Css("k-item", IsActive(tab) ? "k-active" : null, tab.Disabled ? "k-disabled" : null));
                    b.AddAttribute(5, "role", "tab");
                    if (!tab.Disabled) b.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () => Select(tab)));
                    b.AddContent(7, tab.Title);
                    b.CloseElement();
                }
                b.CloseElement();
                b.OpenComponent<CascadingValue<TelerikTabStrip>>(8);
                b.AddComponentParameter(9, "Value", this);
                b.AddComponentParameter(10, "IsFixed", true);
                b.AddComponentParameter(11, "ChildContent", ChildContent);
                b.CloseComponent();
            });
        }
    }

    public class TabStripTab : TelerikContentComponent
    {
        [CascadingParameter] internal TelerikTabStrip? TabStrip { get; set; }
        [Parameter] public string? Title { get; set; }
        [Parameter] public string? Id { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected override void OnInitialized() => TabStrip?.Add(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            bool active = TabStrip == null || TabStrip.IsActive(this);
            if (!active && TabStrip?.PersistTabContent != true) return;
            RenderBox(builder, "k-tabstrip-content" + (active ? " k-active" : ""), active ? null : "display: none;");
        }
    }

    public class TelerikWizard : ComponentBase
    {
        [Parameter] public int Value { get; set; }
        [Parameter] public EventCallback<int> ValueChanged { get; set; }
        [Parameter] public EventCallback OnFinish { get; set; }
        [Parameter] public RenderFragment? WizardSteps { get; set; }

        internal List<WizardStep> Steps { get; } = new();

        internal void Add(WizardStep step)
        {
            Steps.Add(step);
            StateHasChanged();
        }

        private async Task Go(int index)
        {
            Value = index;
            await ValueChanged.InvokeAsync(index);
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-wizard");
            builder.OpenElement(2, "ol");
            builder.AddAttribute(3, "class", "k-stepper k-step-list");
            for (int i = 0; i < Steps.Count; i++)
            {
                builder.OpenElement(4, "li");
                builder.AddAttribute(5, "class", Markup.Css("k-step", i == Value ? "k-step-current" : null, i < Value ? "k-step-done" : null));
                Markup.Icon(builder, Steps[i].Icon);
                builder.AddContent(6, Steps[i].Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenComponent<CascadingValue<TelerikWizard>>(7);
            builder.AddComponentParameter(8, "Value", this);
            builder.AddComponentParameter(9, "IsFixed", true);
            builder.AddComponentParameter(10, "ChildContent", WizardSteps);
            builder.CloseComponent();
            if (Steps.Count > 0)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "k-wizard-buttons");
                if (Value > 0) Button(builder, "Previous", EventCallback.Factory.Create(this, () => Go(Value - 1)));
                if (Value < Steps.Count - 1) Button(builder, "Next", EventCallback.Factory.Create(this, () => Go(Value + 1)));
                else Button(builder, "Done", EventCallback.Factory.Create(this, () => OnFinish.InvokeAsync()));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private static void Button(RenderTreeBuilder builder, string text, EventCallback onClick)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "k-button k-button-solid k-button-solid-primary");
            builder.AddAttribute(3, "onclick", onClick);
            builder.AddContent(4, text);
            builder.CloseElement();
        }
    }

    public class WizardStep : ComponentBase
    {
        [CascadingParameter] internal TelerikWizard? Wizard { get; set; }
        [Parameter] public string? Label { get; set; }
        [Parameter] public object? Icon { get; set; }
        [Parameter] public RenderFragment? Content { get; set; }

        protected override void OnInitialized() => Wizard?.Add(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Wizard != null && Wizard.Steps.IndexOf(this) != Wizard.Value) return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-wizard-step");
            builder.AddContent(2, Content);
            builder.CloseElement();
        }
    }

    public class TelerikAnimationContainer : TelerikContentComponent
    {
        [Parameter] public AnimationType AnimationType { get; set; }
        [Parameter] public int AnimationDuration { get; set; } = 300;
        [Parameter] public string? ParentInlineStyle { get; set; }

        private bool _shown;

        /// <summary>
        /// ShowAsync and HideAsync here only switch the content on or off and return a completed
        /// task at once, whereas Telerik's animation container plays the chosen animation when
        /// showing or hiding.
        /// </summary>
        public Task ShowAsync()
        {
            _shown = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        public Task HideAsync()
        {
            _shown = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!_shown) return;
            RenderBox(builder, "k-animation-container k-animation-" + AnimationType.ToString().ToLowerInvariant(),
                Markup.Css(ParentInlineStyle, $"animation-duration: {AnimationDuration}ms;"));
        }
    }

    public class TelerikCarousel<TItem> : TelerikContentComponent
    {
        [Parameter] public IEnumerable<TItem>? Data { get; set; }
        [Parameter] public RenderFragment<TItem>? Template { get; set; }
        [Parameter] public bool Arrows { get; set; } = true;
        [Parameter] public bool Pageable { get; set; } = true;
        [Parameter] public string? Width { get; set; }
        [Parameter] public string? Height { get; set; }
        private int Page { get; set; } = 1;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var items = Data?.ToList() ?? new List<TItem>();
            if (items.Count > 0) Page = Math.Clamp(Page, 1, items.Count);
            RenderBox(builder, "k-scrollview", Markup.Style(("width", Width), ("height", Height)), b =>
            {
                if (items.Count == 0) return;
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "k-scrollview-view");
                b.AddContent(2, Template?.Invoke(items[Page - 1]));
                b.CloseElement();
                if (Arrows && items.Count > 1)
                {
                    b.OpenElement(3, "button");
                    b.AddAttribute(4, "class", "k-scrollview-prev");
                    b.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => Page = Page == 1 ? items.Count : Page - 1));
                    Markup.Icon(b, SvgIcon.ArrowLeft);
                    b.CloseElement();
                    b.OpenElement(6, "button");
                    b.AddAttribute(7, "class", "k-scrollview-next");
                    b.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => Page = Page == items.Count ? 1 : Page + 1));
                    Markup.Icon(b, SvgIcon.ArrowRight);
                    b.CloseElement();
                }
                if (Pageable)
                {
                    b.OpenElement(9, "div");
                    b.AddAttribute(10, "class", "k-scrollview-nav");
                    for (int i = 1; i <= items.Count; i++)
                    {
                        int page = i;
                        b.OpenElement(11, "span");
                        b.AddAttribute(12, "class", Markup.Css("k-link", page == Page ? "k-primary" : null));
                        b.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => Page = page));
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
            });
        }
    }

    /// <summary>The browser shows the targets' title attributes; this keeps the settings.</summary>
    public class TelerikTooltip : ComponentBase
    {
        /// <summary>
        /// TargetSelector and HideDelay are never read, and the component renders nothing, unlike
        /// Telerik's tooltip, which shows its own popup for elements matching the selector.
        /// </summary>
        [Parameter] public string? TargetSelector { get; set; }
        [Parameter] public int HideDelay { get; set; }
        [Parameter] public string? Class { get; set; }
    }

    public class NotificationModel
    {
        public string? Text { get; set; }
        public string? ThemeColor { get; set; }
        public int CloseAfter { get; set; } = 5000;
        public bool Closable { get; set; } = true;
        public object? Icon { get; set; }
    }

    /// <summary>Shows notifications until CloseAfter milliseconds pass (0: until closed).</summary>
    public class TelerikNotification : ComponentBase
    {
        [Parameter] public NotificationHorizontalPosition HorizontalPosition { get; set; } = NotificationHorizontalPosition.Right;
        [Parameter] public NotificationVerticalPosition VerticalPosition { get; set; } = NotificationVerticalPosition.Bottom;
        [Parameter] public string? Class { get; set; }

        private readonly List<NotificationModel> _shown = new();

        public void Show(NotificationModel model)
        {
            _shown.Add(model);
            InvokeAsync(StateHasChanged);
            if (model.CloseAfter > 0)
            {
                _ = Task.Delay(model.CloseAfter).ContinueWith(_ => InvokeAsync(() => Hide(model)));
            }
        }

        public void Hide(NotificationModel model)
        {
            if (_shown.Remove(model)) StateHasChanged();
        }

        public void HideAll()
        {
            _shown.Clear();
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Markup.Css("k-notification-group", "k-pos-" + VerticalPosition.ToString().ToLowerInvariant(), "k-pos-" + HorizontalPosition.ToString().ToLowerInvariant(), Class));
            foreach (var model in _shown)
            {
                builder.OpenElement(2, "div");
                builder.SetKey(model);
                builder.AddAttribute(3, "class", Markup.Css("k-notification", "k-notification-" + model.ThemeColor));
                builder.AddAttribute(4, "role", "alert");
                Markup.Icon(builder, model.Icon);
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "k-notification-content");
                builder.AddContent(7, model.Text);
                builder.CloseElement();
                if (model.Closable)
                {
                    builder.OpenElement(8, "span");
                    builder.AddAttribute(9, "class", "k-notification-actions");
                    builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, () => Hide(model)));
                    Markup.Icon(builder, SvgIcon.X);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class TelerikRootComponent : ComponentBase
    {
        [Parameter] public RenderFragment? ChildContent { get; set; }

        private readonly DialogFactory _dialogs;
        private (string Text, string Title, bool Confirm, string OkText, string CancelText, TaskCompletionSource<bool> Result)? _dialog;

        public TelerikRootComponent()
        {
            _dialogs = new DialogFactory(this);
        }

        internal Task<bool> ShowDialog(string text, string title, bool confirm, string okText = "OK", string cancelText = "Cancel")
        {
            _dialog?.Result.TrySetResult(false);
            var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _dialog = (text, title, confirm, okText, cancelText, result);
            InvokeAsync(StateHasChanged);
            return result.Task;
        }

        private void Close(bool answer)
        {
            var dialog = _dialog;
            _dialog = null;
            dialog?.Result.TrySetResult(answer);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "telerik-blazor k-root");
            builder.OpenComponent<CascadingValue<DialogFactory>>(2);
            builder.AddComponentParameter(3, "Value", _dialogs);
            builder.AddComponentParameter(4, "IsFixed", true);
            builder.AddComponentParameter(5, "ChildContent", ChildContent);
            builder.CloseComponent();
            if (_dialog is { } dialog)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "k-overlay");
                builder.CloseElement();
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "k-window k-dialog");
                builder.AddAttribute(10, "role", "alertdialog");
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "k-window-titlebar k-dialog-titlebar");
                builder.AddContent(13, dialog.Title);
                builder.CloseElement();
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "k-window-content k-dialog-content");
                builder.AddContent(16, dialog.Text);
                builder.CloseElement();
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "k-dialog-actions");
                DialogButton(builder, dialog.OkText, true);
                if (dialog.Confirm) DialogButton(builder, dialog.CancelText, false);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void DialogButton(RenderTreeBuilder builder, string text, bool answer)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "k-button k-button-solid " + (answer ? "k-button-solid-primary" : "k-button-solid-base"));
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, () => Close(answer)));
            builder.AddContent(4, text);
            builder.CloseElement();
        }
    }
}

namespace Telerik.Blazor
{
    using Telerik.Blazor.Components;

    /// <summary>Alert and confirm dialogs, cascaded by TelerikRootComponent.</summary>
    public class DialogFactory
    {
        private readonly TelerikRootComponent _root;

        internal DialogFactory(TelerikRootComponent root)
        {
            _root = root;
        }

        public async Task AlertAsync(string text, string? title = null) => await _root.ShowDialog(text, title ?? "Alert", false);

        public Task<bool> ConfirmAsync(string text, string? title = null, string? confirmButtonText = null, string? cancelButtonText = null) =>
            _root.ShowDialog(text, title ?? "Confirm", true, confirmButtonText ?? "OK", cancelButtonText ?? "Cancel");
    }
}
