// The OData query options that the Graph stand-in applies to its collections: $filter (comparisons, startswith,
// and/or/not, any(x: ...) lambdas), $orderby, $select and $expand of extended properties.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DorviLia.StandIns.Graph;

/// <summary>
/// Turns OData query text into delegates over System.Text.Json nodes. Tokenize splits a $filter
/// into tokens, and Parser builds nested closures by recursive descent, with or binding looser than
/// and, and not. ParseFilter then rejects any leftover tokens with a 400 GraphException. Values are
/// compared through Comparable and ValueComparer, which OrderBy also uses for each comma-separated
/// clause. Project copies an item, keeping the selected keys, id and @-annotations. ParseExpand
/// splits $expand at top-level commas so that each extended-property collection can carry its own
/// nested filter.
/// </summary>
public static class ODataQuery
{
    public static readonly string[] ExtendedProperties = { "singleValueExtendedProperties", "multiValueExtendedProperties" };

    public static Func<JsonNode?, bool> ParseFilter(string filter)
    {
        var parser = new Parser(Tokenize(filter));
        var predicate = parser.Or();
        if (!parser.AtEnd)
        {
            throw new GraphException(400, "BadRequest", $"Invalid filter clause: {filter}");
        }

        return item => Truthy(predicate(new Scope(item, null, null)));
    }

    public static IEnumerable<JsonObject> OrderBy(IEnumerable<JsonObject> items, string? orderby)
    {
        if (string.IsNullOrEmpty(orderby))
        {
            return items;
        }

        IOrderedEnumerable<JsonObject>? ordered = null;
        foreach (var clause in orderby.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = clause.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Func<JsonObject, object?> key = x => Path(x, parts[0]) is JsonValue v ? Comparable(v) : null;
            var descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            ordered = ordered == null
                ? (descending ? items.OrderByDescending(key, ValueComparer.Instance) : items.OrderBy(key, ValueComparer.Instance))
                : (descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance));
        }

        return ordered ?? items;
    }

    /// <summary>A copy of the item with only the selected properties (and id), and extended properties only when expanded.</summary>
    public static JsonObject Project(JsonObject item, string? select, string? expand)
    {
        var selected = string.IsNullOrEmpty(select) ? null : select.Split(',', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var expansions = ParseExpand(expand);
        var result = new JsonObject();
        foreach (var (key, value) in item)
        {
            if (ExtendedProperties.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                if (expansions.TryGetValue(key, out var expandFilter))
                {
                    var values = (value as JsonArray ?? new JsonArray()).Where(x => expandFilter == null || expandFilter(x)).Select(x => x?.DeepClone());
                    result[key] = new JsonArray(values.ToArray());
                }

                continue;
            }

            if (selected == null || selected.Contains(key) || key == "id" || key.StartsWith("@"))
            {
                result[key] = value?.DeepClone();
            }
        }

        return result;
    }

    private static Dictionary<string, Func<JsonNode?, bool>?> ParseExpand(string? expand)
    {
        var expansions = new Dictionary<string, Func<JsonNode?, bool>?>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(expand))
        {
            return expansions;
        }

        // Top-level commas only: the nested $filter may hold commas of its own.
        int depth = 0, start = 0;
        for (var i = 0; i <= expand.Length; i++)
        {
            if (i < expand.Length && expand[i] == '(') depth++;
            if (i < expand.Length && expand[i] == ')') depth--;
            if (i == expand.Length || (expand[i] == ',' && depth == 0))
            {
                var part = expand[start..i].Trim();
                var open = part.IndexOf('(');
                var name = open < 0 ? part : part[..open];
                var options = open < 0 ? "" : part[(open + 1)..^1];
                expansions[name] = options.StartsWith("$filter=", StringComparison.OrdinalIgnoreCase) ? ParseFilter(options["$filter=".Length..]) : null;
                start = i + 1;
            }
        }

        return expansions;
    }

    public static JsonNode? Path(JsonNode? node, string path)
    {
        foreach (var segment in path.Split('/'))
        {
            node = node is JsonObject o ? o.FirstOrDefault(p => p.Key.Equals(segment, StringComparison.OrdinalIgnoreCase)).Value : null;
        }

        return node;
    }

    private static object? Comparable(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<string>(out var text))
        {
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) && text.Length >= 10 && char.IsDigit(text[0]) ? date : text;
        }

        if (value.TryGetValue<bool>(out var flag))
        {
            return flag;
        }

        return value.TryGetValue<double>(out var number) ? number : value.ToString();
    }

    private static bool Truthy(object? value) => value is true;

    private sealed class ValueComparer : IComparer<object?>
    {
        public static readonly ValueComparer Instance = new();

        public int Compare(object? x, object? y) => (x, y) switch
        {
            (null, null) => 0,
            (null, _) => -1,
            (_, null) => 1,
            (string a, string b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase),
            (DateTimeOffset a, DateTimeOffset b) => a.CompareTo(b),
            (double a, double b) => a.CompareTo(b),
            (bool a, bool b) => a.CompareTo(b),
            _ => string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase)
        };
    }

    private record Scope(JsonNode? Item, string? Variable, JsonNode? VariableValue);

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '\'')
            {
                var literal = new System.Text.StringBuilder("'");
                for (i++; i < text.Length; i++)
                {
                    if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'') { literal.Append('\''); i++; }
                    else if (text[i] == '\'') { i++; break; }
                    else literal.Append(text[i]);
                }

                tokens.Add(literal.ToString());
            }
            else if ("(),:".Contains(c))
            {
                tokens.Add(c.ToString());
                i++;
            }
            else
            {
                var start = i;
                var numeric = char.IsDigit(c) || c == '-';
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && !"(),'".Contains(text[i]) && (numeric || text[i] != ':'))
                {
                    i++;
                }

                tokens.Add(text[start..i]);
            }
        }

        return tokens;
    }

    private sealed class Parser
    {
        private readonly List<string> _tokens;
        private int _at;

        public Parser(List<string> tokens) => _tokens = tokens;

        public bool AtEnd => _at >= _tokens.Count;

        private string? Peek => _at < _tokens.Count ? _tokens[_at] : null;

        private string Next() => _at < _tokens.Count ? _tokens[_at++] : throw new GraphException(400, "BadRequest", "Invalid filter clause");

        private void Expect(string token)
        {
            if (Next() != token) throw new GraphException(400, "BadRequest", $"Invalid filter clause: '{token}' expected");
        }

        private bool Keyword(string word)
        {
            if (Peek?.Equals(word, StringComparison.OrdinalIgnoreCase) != true) return false;
            _at++;
            return true;
        }

        public Func<Scope, object?> Or()
        {
            var left = And();
            while (Keyword("or"))
            {
                var (l, r) = (left, And());
                left = s => Truthy(l(s)) || Truthy(r(s));
            }

            return left;
        }

        private Func<Scope, object?> And()
        {
            var left = Unary();
            while (Keyword("and"))
            {
                var (l, r) = (left, Unary());
                left = s => Truthy(l(s)) && Truthy(r(s));
            }

            return left;
        }

        private Func<Scope, object?> Unary()
        {
            if (Keyword("not"))
            {
                var inner = Unary();
                return s => !Truthy(inner(s));
            }

            var left = Operand();
            var op = Peek?.ToLowerInvariant();
            if (op is "eq" or "ne" or "gt" or "ge" or "lt" or "le")
            {
                _at++;
                var right = Operand();
                return s =>
                {
                    var compared = ValueComparer.Instance.Compare(Normalize(left(s)), Normalize(right(s)));
                    return op switch { "eq" => compared == 0, "ne" => compared != 0, "gt" => compared > 0, "ge" => compared >= 0, "lt" => compared < 0, _ => compared <= 0 };
                };
            }

            return left;
        }

        private static object? Normalize(object? value) => value is JsonNode node ? Comparable(node) : value;

        private Func<Scope, object?> Operand()
        {
            var token = Next();
            if (token == "(")
            {
                var inner = Or();
                Expect(")");
                return inner;
            }

            if (token.StartsWith('\''))
            {
                var text = token[1..];
                return _ => Comparable(JsonValue.Create(text));
            }

            if (token is "true" or "false")
            {
                var flag = token == "true";
                return _ => flag;
            }

            if (token == "null")
            {
                return _ => null;
            }

            // Numeric literals stay text here, because JsonValue.Create gets the token string.
            // Against a number parsed from JSON, the comparison therefore falls to the string
            // fallback of ValueComparer: 10 gt 5 compares "10" with "5" as text and is false,
            // where OData compares numbers numerically.
            if (char.IsDigit(token[0]) || token[0] == '-')
            {
                return _ => Comparable(JsonValue.Create(token));
            }

            // startswith is the only OData string function known here. A call such as
            // endswith(subject,'x') or contains(subject,'x') is read as a property path, leaves
            // its tokens unparsed, and makes ParseFilter answer 400 BadRequest, where OData
            // defines those functions.
            if (Peek == "(" && token.Equals("startswith", StringComparison.OrdinalIgnoreCase))
            {
                _at++;
                var value = Operand();
                Expect(",");
                var prefix = Operand();
                Expect(")");
                return s => Normalize(value(s)) is string v && Normalize(prefix(s)) is string p && v.StartsWith(p, StringComparison.OrdinalIgnoreCase);
            }

            var lambdaAt = token.LastIndexOf('/');
            if (Peek == "(" && lambdaAt > 0 && token[(lambdaAt + 1)..].ToLowerInvariant() is "any" or "all")
            {
                _at++;
                var collection = token[..lambdaAt];
                var all = token[(lambdaAt + 1)..].Equals("all", StringComparison.OrdinalIgnoreCase);
                var variable = Next();
                Expect(":");
                var body = Or();
                Expect(")");
                return s =>
                {
                    var items = Resolve(s, collection) as JsonArray ?? new JsonArray();
                    return all ? items.All(x => Truthy(body(new Scope(s.Item, variable, x)))) : items.Any(x => Truthy(body(new Scope(s.Item, variable, x))));
                };
            }

            return s => Resolve(s, token);
        }

        private static JsonNode? Resolve(Scope scope, string path)
        {
            var slash = path.IndexOf('/');
            var head = slash < 0 ? path : path[..slash];
            if (scope.Variable != null && head == scope.Variable)
            {
                return slash < 0 ? scope.VariableValue : ODataQuery.Path(scope.VariableValue, path[(slash + 1)..]);
            }

            return ODataQuery.Path(scope.Item, path);
        }
    }
}
