// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// Telerik.DataSource, the request, filter and sort descriptors and ToDataSourceResult that the grids use.
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telerik.DataSource
{
    public enum ListSortDirection { Ascending = 0, Descending = 1 }

    public enum FilterOperator
    {
        IsLessThan = 0, IsLessThanOrEqualTo = 1, IsEqualTo = 2, IsNotEqualTo = 3, IsGreaterThanOrEqualTo = 4,
        IsGreaterThan = 5, StartsWith = 6, EndsWith = 7, Contains = 8, IsContainedIn = 9, DoesNotContain = 10,
        IsNull = 11, IsNotNull = 12, IsEmpty = 13, IsNotEmpty = 14, IsNullOrEmpty = 15, IsNotNullOrEmpty = 16
    }

    public enum FilterCompositionLogicalOperator { And = 0, Or = 1 }

    [JsonConverter(typeof(FilterDescriptorJsonConverter))]
    public interface IFilterDescriptor
    {
    }

    public class FilterDescriptor : IFilterDescriptor
    {
        public FilterDescriptor()
        {
        }

        public FilterDescriptor(string member, FilterOperator filterOperator, object? filterValue)
        {
            Member = member;
            Operator = filterOperator;
            Value = filterValue;
        }

        public string Member { get; set; } = "";
        public Type? MemberType { get; set; }
        public FilterOperator Operator { get; set; }
        public object? Value { get; set; }
    }

    public class FilterDescriptorCollection : Collection<IFilterDescriptor>
    {
    }

    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        public FilterCompositionLogicalOperator LogicalOperator { get; set; }
        public FilterDescriptorCollection FilterDescriptors { get; set; } = new();
    }

    public class SortDescriptor
    {
        public SortDescriptor()
        {
        }

        public SortDescriptor(string member, ListSortDirection order)
        {
            Member = member;
            SortDirection = order;
        }

        public string Member { get; set; } = "";
        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>
    /// Unlike Telerik's DataSourceRequest, this stub's request carries no groups or aggregates, so
    /// ToDataSourceResult can only filter, sort and page.
    /// </summary>
    public class DataSourceRequest
    {
        public int Page { get; set; } = 1;
        public int PageSize { get; set; }
        public int Skip { get; set; }
        public IList<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();
        public IList<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();
    }

    /// <summary>
    /// Unlike Telerik's DataSourceResult, this stub has no AggregateResults, so Data and Total are
    /// all it returns.
    /// </summary>
    public class DataSourceResult
    {
        public IEnumerable Data { get; set; } = Array.Empty<object>();
        public int Total { get; set; }
    }

    /// <summary>Writes a filter with a "$type" of "composite" or "filter", so that grid states survive JSON.</summary>
    public class FilterDescriptorJsonConverter : JsonConverter<IFilterDescriptor>
    {
        public override IFilterDescriptor? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            if (root.TryGetProperty("FilterDescriptors", out var children))
            {
                var composite = new CompositeFilterDescriptor();
                if (root.TryGetProperty("LogicalOperator", out var op))
                {
                    composite.LogicalOperator = (FilterCompositionLogicalOperator)op.GetInt32();
                }
                foreach (var child in children.EnumerateArray())
                {
                    var item = child.Deserialize<IFilterDescriptor>(options);
                    if (item != null)
                    {
                        composite.FilterDescriptors.Add(item);
                    }
                }
                return composite;
            }
            var filter = new FilterDescriptor();
            if (root.TryGetProperty("Member", out var member)) filter.Member = member.GetString() ?? "";
            if (root.TryGetProperty("Operator", out var oper)) filter.Operator = (FilterOperator)oper.GetInt32();
            if (root.TryGetProperty("Value", out var value))
            {
                filter.Value = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };
            }
            return filter;
        }

        public override void Write(Utf8JsonWriter writer, IFilterDescriptor value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            if (value is CompositeFilterDescriptor composite)
            {
                writer.WriteNumber("LogicalOperator", (int)composite.LogicalOperator);
                writer.WritePropertyName("FilterDescriptors");
                writer.WriteStartArray();
                foreach (var child in composite.FilterDescriptors)
                {
                    Write(writer, child, options);
                }
                writer.WriteEndArray();
            }
            else if (value is FilterDescriptor filter)
            {
                writer.WriteString("Member", filter.Member);
                writer.WriteNumber("Operator", (int)filter.Operator);
                writer.WritePropertyName("Value");
                JsonSerializer.Serialize(writer, filter.Value, filter.Value?.GetType() ?? typeof(object), options);
            }
            writer.WriteEndObject();
        }
    }
}

namespace Telerik.DataSource.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>Filters, sorts and pages the items as the request says; Total counts the filtered items.</summary>
        public static DataSourceResult ToDataSourceResult(this IEnumerable enumerable, DataSourceRequest request)
        {
            IEnumerable<object> items = enumerable.Cast<object>();
            foreach (var filter in request.Filters)
            {
                items = items.Where(i => Matches(i, filter));
            }
            var list = items.ToList();
            IOrderedEnumerable<object>? ordered = null;
            foreach (var sort in request.Sorts)
            {
                Func<object, object?> key = i => GetValue(i, sort.Member);
                ordered = ordered == null
                    ? (sort.SortDirection == ListSortDirection.Ascending ? list.OrderBy(key, ValueComparer.Instance) : list.OrderByDescending(key, ValueComparer.Instance))
                    : (sort.SortDirection == ListSortDirection.Ascending ? ordered.ThenBy(key, ValueComparer.Instance) : ordered.ThenByDescending(key, ValueComparer.Instance));
            }
            IEnumerable<object> result = ordered ?? (IEnumerable<object>)list;
            if (request.PageSize > 0)
            {
                int skip = request.Skip > 0 ? request.Skip : Math.Max(0, request.Page - 1) * request.PageSize;
                result = result.Skip(skip).Take(request.PageSize);
            }
            return new DataSourceResult { Data = result.ToList(), Total = list.Count };
        }

        internal static object? GetValue(object? item, string member)
        {
            foreach (var part in member.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (item == null) return null;
                item = item.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);
            }
            return item;
        }

        internal static bool Matches(object item, IFilterDescriptor descriptor)
        {
            if (descriptor is CompositeFilterDescriptor composite)
            {
                if (composite.FilterDescriptors.Count == 0) return true;
                return composite.LogicalOperator == FilterCompositionLogicalOperator.And
                    ? composite.FilterDescriptors.All(f => Matches(item, f))
                    : composite.FilterDescriptors.Any(f => Matches(item, f));
            }
            if (descriptor is not FilterDescriptor filter) return true;
            var value = GetValue(item, filter.Member);
            var text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            var wanted = filter.Value == null ? null : Convert.ToString(filter.Value, CultureInfo.InvariantCulture);
            var cmp = StringComparison.OrdinalIgnoreCase;
            switch (filter.Operator)
            {
                case FilterOperator.IsNull: return value == null;
                case FilterOperator.IsNotNull: return value != null;
                case FilterOperator.IsEmpty: return text == "";
                case FilterOperator.IsNotEmpty: return text != "";
                case FilterOperator.IsNullOrEmpty: return string.IsNullOrEmpty(text);
                case FilterOperator.IsNotNullOrEmpty: return !string.IsNullOrEmpty(text);
                case FilterOperator.Contains: return text != null && wanted != null && text.Contains(wanted, cmp);
                case FilterOperator.DoesNotContain: return text == null || wanted == null || !text.Contains(wanted, cmp);
                case FilterOperator.StartsWith: return text != null && wanted != null && text.StartsWith(wanted, cmp);
                case FilterOperator.EndsWith: return text != null && wanted != null && text.EndsWith(wanted, cmp);
                case FilterOperator.IsContainedIn:
                    return filter.Value is IEnumerable values && filter.Value is not string
                        ? values.Cast<object?>().Any(v => ValueComparer.Instance.Compare(value, v) == 0)
                        : text != null && wanted != null && wanted.Contains(text, cmp);
            }
            int order = ValueComparer.Instance.Compare(value, filter.Value);
            return filter.Operator switch
            {
                FilterOperator.IsEqualTo => order == 0,
                FilterOperator.IsNotEqualTo => order != 0,
                FilterOperator.IsLessThan => order < 0,
                FilterOperator.IsLessThanOrEqualTo => order <= 0,
                FilterOperator.IsGreaterThan => order > 0,
                FilterOperator.IsGreaterThanOrEqualTo => order >= 0,
                _ => true
            };
        }

        /// <summary>Compares two values, converting the second to the first's type where they differ.</summary>
        private sealed class ValueComparer : IComparer<object?>
        {
            public static readonly ValueComparer Instance = new();

            public int Compare(object? x, object? y)
            {
                if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
                if (x.GetType() != y.GetType())
                {
                    try
                    {
                        var type = Nullable.GetUnderlyingType(x.GetType()) ?? x.GetType();
                        y = type.IsEnum ? Enum.Parse(type, Convert.ToString(y, CultureInfo.InvariantCulture)!, true)
                            : Convert.ChangeType(y, type, CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        return string.Compare(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (x is string sx) return string.Compare(sx, (string)y, StringComparison.OrdinalIgnoreCase);
                return x is IComparable c ? c.CompareTo(y) : (Equals(x, y) ? 0 : -1);
            }
        }
    }
}
