// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// the form, its items and the inputs (text, numbers, switches, dropdowns, color, editor, file select), as plain HTML.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.DataSource;

namespace Telerik.Blazor.Components
{
    /// <summary>An input bound through Value/ValueChanged/ValueExpression that tells the form's EditContext of changes.</summary>
    public abstract class TelerikInputBase<TValue> : ComponentBase
    {
        [CascadingParameter] private EditContext? EditContext { get; set; }
        [Parameter] public TValue? Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public Expression<Func<TValue>>? ValueExpression { get; set; }
        [Parameter] public EventCallback<object> OnChange { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public string? Id { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public string? Size { get; set; } = "md";
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? AdditionalAttributes { get; set; }

        protected string CssClass(string baseClass)
        {
            string? validity = null;
            if (EditContext != null && ValueExpression != null)
            {
                validity = EditContext.GetValidationMessages(FieldIdentifier.Create(ValueExpression)).Any() ? "k-invalid" : null;
            }
            return Markup.Css(baseClass, "k-input-" + Size, validity, Enabled ? null : "k-disabled", Class);
        }

        protected async Task SetValueAsync(TValue? value)
        {
            Value = value;
            await ValueChanged.InvokeAsync(value!);
            if (EditContext != null && ValueExpression != null)
            {
                EditContext.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
            }
            await OnChange.InvokeAsync(value);
        }

        protected void OpenInput(RenderTreeBuilder builder, string type, string baseClass)
        {
            builder.OpenElement(0, "input");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "type", type);
            builder.AddAttribute(3, "id", Id);
            builder.AddAttribute(4, "class", CssClass(baseClass));
            builder.AddAttribute(5, "disabled", !Enabled);
            if (Width != null) builder.AddAttribute(6, "style", $"width: {Width};");
        }

        /// <summary>Converts the text the browser sends to TValue; text that does not convert leaves the value as it was.</summary>
        protected static bool TryParse(string? text, out TValue? value)
        {
            var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
            value = default;
            if (string.IsNullOrEmpty(text)) return Nullable.GetUnderlyingType(typeof(TValue)) != null || !type.IsValueType;
            try
            {
                value = (TValue?)(type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected static string? Format(object? value) => value switch
        {
            null => null,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    public class TelerikTextBox : TelerikInputBase<string>
    {
        [Parameter] public string? Name { get; set; }
        [Parameter] public bool Password { get; set; }
        [Parameter] public string? Placeholder { get; set; }
        [Parameter] public bool ReadOnly { get; set; }
        /// <summary>
        /// DebounceDelay is accepted but never read in this stub, so ValueChanged fires on every
        /// keystroke. Telerik instead waits this many milliseconds after typing stops.
        /// </summary>
        [Parameter] public int DebounceDelay { get; set; } = 150;
        [Parameter] public string? InputMode { get; set; }
        [Parameter] public string? AriaDescribedBy { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            OpenInput(builder, Password ? "password" : "text", "k-textbox k-input");
            builder.AddAttribute(10, "name", Name);
            builder.AddAttribute(11, "placeholder", Placeholder);
            builder.AddAttribute(12, "readonly", ReadOnly);
            builder.AddAttribute(13, "inputmode", InputMode);
            builder.AddAttribute(14, "aria-describedby", AriaDescribedBy);
            builder.AddAttribute(15, "value", Value);
            // Every input event goes through SetValueAsync, which also raises OnChange, so here
            // OnChange fires on each keystroke. Telerik's OnChange fires only when the user
            // presses Enter or the textbox loses focus.
            builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value?.ToString())));
            builder.CloseElement();
        }
    }

    public class TelerikTextArea : TelerikInputBase<string>
    {
        [Parameter] public bool ReadOnly { get; set; }
        [Parameter] public int? MaxLength { get; set; }
        [Parameter] public int? Rows { get; set; }
        [Parameter] public TextAreaResizeMode ResizeMode { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "textarea");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "id", Id);
            builder.AddAttribute(3, "class", CssClass("k-textarea k-input"));
            builder.AddAttribute(4, "disabled", !Enabled);
            builder.AddAttribute(5, "readonly", ReadOnly);
            builder.AddAttribute(6, "maxlength", MaxLength);
            builder.AddAttribute(7, "rows", Rows);
            builder.AddAttribute(8, "style", Markup.Style(("width", Width), ("resize", ResizeMode == TextAreaResizeMode.Auto ? "vertical" : ResizeMode.ToString().ToLowerInvariant())));
            builder.AddAttribute(9, "value", Value);
            builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value?.ToString())));
            builder.CloseElement();
        }
    }

    public class TelerikNumericTextBox<TValue> : TelerikInputBase<TValue>
    {
        [Parameter] public TValue? Min { get; set; }
        [Parameter] public TValue? Max { get; set; }
        [Parameter] public int? Decimals { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            OpenInput(builder, "number", "k-numerictextbox k-input");
            builder.AddAttribute(10, "min", Format(Min));
            builder.AddAttribute(11, "max", Format(Max));
            builder.AddAttribute(12, "step", Decimals is > 0 ? Math.Pow(10, -Decimals.Value).ToString(CultureInfo.InvariantCulture) : "1");
            builder.AddAttribute(13, "value", Format(Value));
            // In this stub the value is taken only on the browser's change event, when the input
            // is committed. Telerik's ValueChanged also fires while the user types.
            builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
            {
                if (TryParse(e.Value?.ToString(), out var value))
                {
                    if (Min != null && Comparer<TValue?>.Default.Compare(value, Min) < 0) value = Min;
                    if (Max != null && Comparer<TValue?>.Default.Compare(value, Max) > 0) value = Max;
                    await SetValueAsync(value);
                }
            }));
            builder.CloseElement();
        }
    }

    public class TelerikSwitch<TValue> : TelerikInputBase<TValue>
    {
        [Parameter] public string? OnLabel { get; set; }
        [Parameter] public string? OffLabel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            bool on = Value is true;
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", Markup.Css("k-switch", "k-switch-" + Size, on ? "k-switch-on" : "k-switch-off", Enabled ? null : "k-disabled", Class));
            builder.OpenElement(2, "input");
            builder.AddMultipleAttributes(3, AdditionalAttributes);
            builder.AddAttribute(4, "type", "checkbox");
            builder.AddAttribute(5, "role", "switch");
            builder.AddAttribute(6, "id", Id);
            builder.AddAttribute(7, "disabled", !Enabled);
            builder.AddAttribute(8, "checked", on);
            builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync((TValue)(object)(e.Value is true))));
            builder.CloseElement();
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "k-switch-label");
            builder.AddContent(12, on ? OnLabel : OffLabel);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class TelerikCheckBox<TValue> : TelerikInputBase<TValue>
    {
        /// <summary>
        /// In this stub Indeterminate only sets aria-checked to "mixed", and the box itself still
        /// shows as checked or unchecked. Telerik draws the indeterminate state.
        /// </summary>
        [Parameter] public bool Indeterminate { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            OpenInput(builder, "checkbox", "k-checkbox");
            builder.AddAttribute(10, "checked", Value is true);
            builder.AddAttribute(11, "aria-checked", Indeterminate ? "mixed" : (Value is true ? "true" : "false"));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync((TValue)(object)(e.Value is true))));
            builder.CloseElement();
        }
    }

    public class DropDownListReadEventArgs
    {
        public DataSourceRequest Request { get; set; } = new();
        public System.Collections.IEnumerable? Data { get; set; }
        public int Total { get; set; }
    }

    public class DropDownListPopupSettings : ComponentBase
    {
        [Parameter] public string? Height { get; set; }
    }

    /// <summary>A select of Data (or of what OnRead gives), showing TextField and binding ValueField.</summary>
    public class TelerikDropDownList<TItem, TValue> : TelerikInputBase<TValue>
    {
        [Parameter] public IEnumerable<TItem>? Data { get; set; }
        [Parameter] public string? TextField { get; set; }
        [Parameter] public string? ValueField { get; set; }
        [Parameter] public string? DefaultText { get; set; }
        [Parameter] public string? Title { get; set; }
        [Parameter] public bool Filterable { get; set; }
        /// <summary>
        /// FilterDebounceDelay is ignored here, so each keystroke in the search box refilters or
        /// calls OnRead at once. Telerik waits this delay first.
        /// </summary>
        [Parameter] public int FilterDebounceDelay { get; set; } = 150;
        [Parameter] public EventCallback<DropDownListReadEventArgs> OnRead { get; set; }
        /// <summary>
        /// This stub never renders ItemTemplate, ValueTemplate or DropDownListSettings, so each
        /// option shows only its TextField text. In Telerik the templates shape each popup item and
        /// the displayed value.
        /// </summary>
        [Parameter] public RenderFragment<TItem>? ItemTemplate { get; set; }
        [Parameter] public RenderFragment<TItem>? ValueTemplate { get; set; }
        [Parameter] public RenderFragment? DropDownListSettings { get; set; }

        private List<TItem> _items = new();
        private string _filter = "";

        protected override async Task OnParametersSetAsync()
        {
            if (OnRead.HasDelegate) await ReadAsync();
            else _items = Data?.ToList() ?? new List<TItem>();
        }

        private async Task ReadAsync()
        {
            var args = new DropDownListReadEventArgs();
            if (_filter != "" && TextField != null)
            {
                args.Request.Filters.Add(new FilterDescriptor(TextField, FilterOperator.Contains, _filter));
            }
            await OnRead.InvokeAsync(args);
            _items = args.Data?.Cast<TItem>().ToList() ?? new List<TItem>();
        }

        private static object? Field(TItem item, string? field) =>
            field == null || item == null ? item : typeof(TItem).GetProperty(field, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);

        private List<TItem> Shown() => _filter == "" || OnRead.HasDelegate
            ? _items
            : _items.Where(i => Format(Field(i, TextField))?.Contains(_filter, StringComparison.OrdinalIgnoreCase) == true).ToList();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var shown = Shown();
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", CssClass("k-dropdownlist k-picker"));
            builder.AddAttribute(2, "title", Title);
            if (Width != null) builder.AddAttribute(3, "style", $"width: {Width};");
            if (Filterable)
            {
                builder.OpenElement(4, "input");
                builder.AddAttribute(5, "type", "search");
                builder.AddAttribute(6, "class", "k-input k-searchbox");
                builder.AddAttribute(7, "value", _filter);
                builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
                {
                    _filter = e.Value?.ToString() ?? "";
                    if (OnRead.HasDelegate) await ReadAsync();
                }));
                builder.CloseElement();
            }
            builder.OpenElement(9, "select");
            builder.AddMultipleAttributes(10, AdditionalAttributes);
            builder.AddAttribute(11, "id", Id);
            builder.AddAttribute(12, "class", "k-input-inner");
            builder.AddAttribute(13, "disabled", !Enabled);
            builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
            {
                if (int.TryParse(e.Value?.ToString(), out int index) && index >= 0 && index < shown.Count)
                {
                    await SetValueAsync((TValue?)Field(shown[index], ValueField));
                }
                else if (DefaultText != null)
                {
                    await SetValueAsync(default);
                }
            }));
            if (DefaultText != null)
            {
                builder.OpenElement(15, "option");
                builder.AddAttribute(16, "value", "-1");
                builder.AddContent(17, DefaultText);
                builder.CloseElement();
            }
            for (int i = 0; i < shown.Count; i++)
            {
                var value = Field(shown[i], ValueField);
                builder.OpenElement(18, "option");
                builder.AddAttribute(19, "value", i.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(20, "selected", Equals(value, Value));
                builder.AddContent(21, Format(Field(shown[i], TextField)));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public static class ColorPalettePresets
    {
        public static IEnumerable<string> Basic { get; } = new[]
        {
            "#000000", "#7f7f7f", "#880015", "#ed1c24", "#ff7f27", "#fff200", "#22b14c", "#00a2e8", "#3f48cc", "#a349a4",
            "#ffffff", "#c3c3c3", "#b97a57", "#ffaec9", "#ffc90e", "#efe4b0", "#b5e61d", "#99d9ea", "#7092be", "#c8bfe7"
        };
    }

    public class TelerikColorPicker : TelerikInputBase<string>
    {
        /// <summary>
        /// ValueFormat is ignored in this stub, so the value is stored exactly as the gradient
        /// input or palette tile gives it. Telerik converts the value to the chosen format.
        /// </summary>
        [Parameter] public ColorFormat ValueFormat { get; set; }
        [Parameter] public RenderFragment? ColorPickerViews { get; set; }

        private bool _open;

        public void Open()
        {
            _open = true;
            StateHasChanged();
        }

        internal async Task Pick(string color)
        {
            await SetValueAsync(color);
            _open = false;
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", CssClass("k-colorpicker k-picker"));
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "k-input-inner");
            builder.AddAttribute(5, "disabled", !Enabled);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () => _open = !_open));
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "k-color-preview-mask");
            builder.AddAttribute(9, "style", $"background-color: {Value}; display: inline-block; width: 1.5em; height: 1.5em;");
            builder.CloseElement();
            builder.CloseElement();
            if (_open)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "k-colorpicker-popup k-popup");
                builder.OpenComponent<CascadingValue<TelerikColorPicker>>(12);
                builder.AddComponentParameter(13, "Value", this);
                builder.AddComponentParameter(14, "IsFixed", true);
                builder.AddComponentParameter(15, "ChildContent", ColorPickerViews);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class ColorPickerGradientView : ComponentBase
    {
        [CascadingParameter] internal TelerikColorPicker? Picker { get; set; }
        /// <summary>
        /// Format and ShowOpacityEditor have no effect here, because the native color input gives
        /// only opaque "#rrggbb" colors. Telerik's gradient view offers format inputs and an
        /// opacity control.
        /// </summary>
        [Parameter] public ColorFormat Format { get; set; }
        [Parameter] public bool ShowOpacityEditor { get; set; } = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "color");
            builder.AddAttribute(2, "class", "k-colorgradient");
            builder.AddAttribute(3, "value", Picker?.Value);
            if (Picker != null) builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Picker.Pick(e.Value?.ToString() ?? "")));
            builder.CloseElement();
        }
    }

    public class ColorPickerPaletteView : ComponentBase
    {
        [CascadingParameter] internal TelerikColorPicker? Picker { get; set; }
        [Parameter] public IEnumerable<string>? Colors { get; set; }
        [Parameter] public int Columns { get; set; } = 10;
        [Parameter] public string? TileWidth { get; set; } = "24px";
        [Parameter] public string? TileHeight { get; set; } = "24px";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-colorpalette");
            builder.AddAttribute(2, "style", $"display: grid; grid-template-columns: repeat({Columns}, {TileWidth});");
            foreach (var color in Colors ?? ColorPalettePresets.Basic)
            {
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "k-colorpalette-tile");
                builder.AddAttribute(5, "title", color);
                builder.AddAttribute(6, "style", $"background-color: {color}; width: {TileWidth}; height: {TileHeight};");
                if (Picker != null) builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () => Picker.Pick(color)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    public class TelerikValidationMessage<TValue> : ComponentBase
    {
        [Parameter] public Expression<Func<TValue>>? For { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ValidationMessage<TValue>>(0);
            builder.AddComponentParameter(1, "For", For);
            builder.AddComponentParameter(2, "class", "k-form-error k-invalid-msg");
            builder.CloseComponent();
        }
    }

    public class FileSelectFileInfo
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public string Extension { get; set; } = "";
        public bool InvalidExtension { get; set; }
        public bool InvalidMaxFileSize { get; set; }
        public Stream Stream { get; set; } = Stream.Null;
    }

    public class FileSelectEventArgs
    {
        public List<FileSelectFileInfo> Files { get; set; } = new();
        public bool IsCancelled { get; set; }
    }

    /// <summary>Selects files through the browser's file input and hands them, checked against AllowedExtensions and MaxFileSize, to OnSelect.</summary>
    public class TelerikFileSelect : ComponentBase
    {
        [Parameter] public List<string>? AllowedExtensions { get; set; }
        [Parameter] public long? MaxFileSize { get; set; }
        [Parameter] public bool Multiple { get; set; } = true;
        [Parameter] public string? DropZoneId { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter] public EventCallback<FileSelectEventArgs> OnSelect { get; set; }

        private readonly List<FileSelectFileInfo> _files = new();
        private ElementReference _input;
        private int _inputKey;
        [Inject] private IJSRuntime JS { get; set; } = default!;

        public void ClearFiles()
        {
            _files.Clear();
            _inputKey++;
            StateHasChanged();
        }

        public async Task OpenSelectFilesDialog() => await JS.InvokeVoidAsync("HTMLElement.prototype.click.call", _input);

        private async Task OnChange(InputFileChangeEventArgs e)
        {
            var args = new FileSelectEventArgs();
            foreach (var file in Multiple ? e.GetMultipleFiles(int.MaxValue) : new[] { e.File })
            {
                var info = new FileSelectFileInfo { Name = file.Name, Size = file.Size, Extension = Path.GetExtension(file.Name) };
                info.InvalidExtension = AllowedExtensions is { Count: > 0 }
                    && !AllowedExtensions.Any(x => string.Equals(x.TrimStart('.'), info.Extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase));
                info.InvalidMaxFileSize = MaxFileSize.HasValue && file.Size > MaxFileSize.Value;
                if (!info.InvalidExtension && !info.InvalidMaxFileSize)
                {
                    var stream = new MemoryStream();
                    await file.OpenReadStream(file.Size).CopyToAsync(stream);
                    stream.Position = 0;
                    info.Stream = stream;
                }
                args.Files.Add(info);
            }
            await OnSelect.InvokeAsync(args);
            if (!args.IsCancelled) _files.AddRange(args.Files);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Markup.Css("k-upload", Class));
            builder.OpenComponent<InputFile>(2);
            builder.SetKey(_inputKey);
            builder.AddComponentParameter(3, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnChange));
            builder.AddComponentParameter(4, "multiple", Multiple);
            if (AllowedExtensions != null) builder.AddComponentParameter(5, "accept", string.Join(",", AllowedExtensions.Select(x => "." + x.TrimStart('.'))));
            builder.AddComponentParameter(6, "data-dropzone", DropZoneId);
            builder.AddComponentReferenceCapture(7, r => _input = ((InputFile)r).Element ?? default);
            builder.CloseComponent();
            builder.OpenElement(8, "ul");
            builder.AddAttribute(9, "class", "k-upload-files");
            foreach (var file in _files)
            {
                builder.OpenElement(10, "li");
                builder.AddAttribute(11, "class", Markup.Css("k-file", file.InvalidExtension || file.InvalidMaxFileSize ? "k-file-invalid" : null));
                builder.AddContent(12, file.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class TelerikDropZone : ComponentBase
    {
        [Parameter] public string? Id { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter] public string? Height { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public string? HintText { get; set; }
        [Parameter] public string? NoteText { get; set; }
        [Parameter] public bool Multiple { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", Markup.Css("k-external-dropzone", Class));
            builder.AddAttribute(3, "style", Markup.Style(("width", Width), ("height", Height)));
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "k-dropzone-hint");
            builder.AddContent(6, HintText);
            builder.CloseElement();
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "k-dropzone-note");
            builder.AddContent(9, NoteText);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

namespace Telerik.Blazor.Components.Editor
{
    using Telerik.Blazor.Components;

    /// <summary>The HTML editor: the value is edited as HTML source.</summary>
    public class TelerikEditor : TelerikInputBase<string>
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "textarea");
            builder.AddAttribute(1, "class", CssClass("k-editor"));
            builder.AddAttribute(2, "disabled", !Enabled);
            builder.AddAttribute(3, "value", Value);
            builder.AddAttribute(4, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value?.ToString())));
            builder.CloseElement();
        }
    }
}
