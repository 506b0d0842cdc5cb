// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// TelerikForm binds its model's fields (or the given EditContext), validates it and reports each change through OnUpdate.
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components
{
    public class FormUpdateEventArgs
    {
        public object? Model { get; set; }
        public string FieldName { get; set; } = "";
    }

    public class FormItemsTemplateContext
    {
    }

    public class TelerikForm : ComponentBase, IDisposable
    {
        [Parameter] public object? Model { get; set; }
        [Parameter] public EditContext? EditContext { get; set; }
        [Parameter] public EventCallback<FormUpdateEventArgs> OnUpdate { get; set; }
        [Parameter] public EventCallback<EditContext> OnValidSubmit { get; set; }
        [Parameter] public string? Size { get; set; } = "md";
        [Parameter] public string? Width { get; set; }
        [Parameter] public RenderFragment? FormValidation { get; set; }
        [Parameter] public RenderFragment? FormItems { get; set; }
        [Parameter] public RenderFragment<FormItemsTemplateContext>? FormItemsTemplate { get; set; }
        [Parameter] public RenderFragment? FormButtons { get; set; }

        private EditContext? _context;

        internal EditContext? Context => _context;

        protected override void OnParametersSet()
        {
            var context = EditContext ?? (Model == null ? null : (_context?.Model == Model ? _context : new EditContext(Model)));
            if (context != _context)
            {
                if (_context != null) _context.OnFieldChanged -= FieldChanged;
                _context = context;
                if (_context != null) _context.OnFieldChanged += FieldChanged;
            }
        }

        private void FieldChanged(object? sender, FieldChangedEventArgs e)
        {
            _ = InvokeAsync(() => OnUpdate.InvokeAsync(new FormUpdateEventArgs { Model = e.FieldIdentifier.Model, FieldName = e.FieldIdentifier.FieldName }));
        }

        public void Dispose()
        {
            if (_context != null) _context.OnFieldChanged -= FieldChanged;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_context == null) return;
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "EditContext", _context);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, c => OnValidSubmit.InvokeAsync(c)));
            builder.AddComponentParameter(3, "class", Markup.Css("k-form", "k-form-" + Size));
            if (Width != null) builder.AddComponentParameter(4, "style", $"width: {Width};");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment<EditContext>)(context => b =>
            {
                b.OpenComponent<CascadingValue<TelerikForm>>(0);
                b.AddComponentParameter(1, "Value", this);
                b.AddComponentParameter(2, "IsFixed", true);
                b.AddComponentParameter(3, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(0, FormValidation);
                    // When neither FormItems nor FormItemsTemplate is set, this stub renders no
                    // fields at all. Telerik's TelerikForm instead generates an item for each
                    // public property of the model.
                    c.AddContent(1, FormItemsTemplate != null ? FormItemsTemplate(new FormItemsTemplateContext()) : FormItems);
                }));
                b.CloseComponent();
                b.OpenElement(4, "div");
                b.AddAttribute(5, "class", "k-form-buttons");
                if (FormButtons != null)
                {
                    b.AddContent(6, FormButtons);
                }
                else
                {
                    b.OpenComponent<TelerikButton>(7);
                    b.AddComponentParameter(8, "ThemeColor", "primary");
                    b.AddComponentParameter(9, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Submit")));
                    b.CloseComponent();
                }
                b.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    public class FormGroup : ComponentBase
    {
        [Parameter] public string? LabelText { get; set; }
        [Parameter] public int Columns { get; set; } = 1;
        [Parameter] public int ColumnSpacing { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "class", "k-form-fieldset");
            if (LabelText != null)
            {
                builder.OpenElement(2, "legend");
                builder.AddAttribute(3, "class", "k-form-legend");
                builder.AddContent(4, LabelText);
                builder.CloseElement();
            }
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "k-form-layout");
            builder.AddAttribute(7, "style", $"display: grid; grid-template-columns: repeat({Columns}, minmax(0, 1fr)); column-gap: {ColumnSpacing}px;");
            builder.AddContent(8, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>A labelled editor of one field of the form's model: its Template, or an input chosen by the field's type.</summary>
    public class FormItem : ComponentBase, IDisposable
    {
        [CascadingParameter] internal TelerikForm? Form { get; set; }
        [Parameter] public string? Field { get; set; }
        [Parameter] public string? LabelText { get; set; }
        [Parameter] public string? Hint { get; set; }
        [Parameter] public string? Id { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public RenderFragment? Template { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? AdditionalAttributes { get; set; }

        private EditContext? _context;

        protected override void OnParametersSet()
        {
            if (_context != Form?.Context)
            {
                if (_context != null) _context.OnValidationStateChanged -= ValidationChanged;
                _context = Form?.Context;
                if (_context != null) _context.OnValidationStateChanged += ValidationChanged;
            }
        }

        private void ValidationChanged(object? sender, ValidationStateChangedEventArgs e) => InvokeAsync(StateHasChanged);

        public void Dispose()
        {
            if (_context != null) _context.OnValidationStateChanged -= ValidationChanged;
        }

        private PropertyInfo? Property => Field == null ? null : Form?.Context?.Model.GetType().GetProperty(Field, BindingFlags.Public | BindingFlags.Instance);

        private void SetValue(PropertyInfo property, object? raw)
        {
            var context = Form!.Context!;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object? value;
            string? text = raw?.ToString();
            try
            {
                value = type == typeof(bool) ? raw is true
                    : string.IsNullOrEmpty(text) && (type != property.PropertyType || !type.IsValueType) ? (type == typeof(string) ? text : null)
                    : type.IsEnum ? Enum.Parse(type, text!)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return;
            }
            property.SetValue(context.Model, value);
            context.NotifyFieldChanged(new FieldIdentifier(context.Model, property.Name));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var property = Property;
            var id = Id ?? Field;
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", "k-form-field");
            builder.OpenElement(3, "label");
            builder.AddAttribute(4, "class", "k-label k-form-label");
            builder.AddAttribute(5, "for", id);
            builder.AddContent(6, LabelText ?? (Template == null ? Field : null));
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "k-form-field-wrap");
            if (Template != null)
            {
                builder.AddContent(9, Template);
            }
            else if (property != null)
            {
                var context = Form!.Context!;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var value = property.GetValue(context.Model);
                bool invalid = context.GetValidationMessages(new FieldIdentifier(context.Model, property.Name)).Any();
                // Plain HTML select and input elements stand in here for the Telerik editors that
                // the real FormItem picks by type. Those are a DropDownList for an enum, a
                // NumericTextBox for numbers, a DatePicker for dates and a CheckBox for bool.
                if (type.IsEnum)
                {
                    builder.OpenElement(10, "select");
                    builder.AddAttribute(11, "class", Markup.Css("k-dropdownlist k-picker", invalid ? "k-invalid" : null));
                    builder.AddAttribute(12, "id", id);
                    builder.AddAttribute(13, "disabled", !Enabled);
                    builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValue(property, e.Value)));
                    foreach (var name in Enum.GetNames(type))
                    {
                        builder.OpenElement(15, "option");
                        builder.AddAttribute(16, "value", name);
                        builder.AddAttribute(17, "selected", name == value?.ToString());
                        builder.AddContent(18, name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    bool isBool = type == typeof(bool);
                    bool isNumber = type.IsPrimitive && !isBool || type == typeof(decimal);
                    builder.OpenElement(19, "input");
                    builder.AddAttribute(20, "type", isBool ? "checkbox" : isNumber ? "number" : type == typeof(DateTime) ? "datetime-local" : "text");
                    builder.AddAttribute(21, "class", Markup.Css(isBool ? "k-checkbox" : "k-input k-textbox", invalid ? "k-invalid" : null));
                    builder.AddAttribute(22, "id", id);
                    builder.AddAttribute(23, "disabled", !Enabled);
                    if (isBool) builder.AddAttribute(24, "checked", value is true);
                    else builder.AddAttribute(25, "value", value is IFormattable f ? f.ToString(type == typeof(DateTime) ? "yyyy-MM-ddTHH:mm" : null, CultureInfo.InvariantCulture) : value?.ToString());
                    builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValue(property, e.Value)));
                    builder.CloseElement();
                }
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "k-form-error");
                foreach (var message in context.GetValidationMessages(new FieldIdentifier(context.Model, property.Name)))
                {
                    builder.OpenElement(29, "span");
                    builder.AddContent(30, message);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if (Hint != null)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "k-form-hint");
                builder.AddContent(33, Hint);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
