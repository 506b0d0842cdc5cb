/*
 * Turns a Telerik filter tree into a PostgreSQL WHERE fragment plus its named parameters. Convert
 * walks the tree, joining the top-level filters with AND and each composite with its own AND or
 * OR. Leaf descriptors become comparisons against @filterN parameters. Column names come only from
 * a per-type map of public properties and are never taken from the filter. A single counter,
 * passed by ref, numbers the parameters across the whole tree.
 */
using System.Reflection;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Models;
using Telerik.DataSource;

namespace DorviLia.ConfigV2.Helpers
{
    public static class TelerikFilterToPostgreSqlConverter
    {
        public static PostgreSqlFilter Convert<T>(IEnumerable<IFilterDescriptor> filters)
        {
            ArgumentNullException.ThrowIfNull(filters);

            var parameters = new Dictionary<string, object?>();
            var parameterIndex = 0;
            var clauses = new List<string>();

            foreach (var filter in filters)
            {
                var clause = ConvertFilter<T>(filter, parameters, ref parameterIndex);
                if (!string.IsNullOrWhiteSpace(clause))
                {
                    clauses.Add(clause);
                }
            }

            // If every filter reduced to nothing, the SQL text is an empty string and the
            // dictionary is empty.
            return new PostgreSqlFilter(string.Join(" AND ", clauses), parameters);
        }

        private static string ConvertFilter<T>(
            IFilterDescriptor filter,
            Dictionary<string, object?> parameters,
            ref int parameterIndex)
        {
            // Any other descriptor type throws, so an unknown filter is never dropped without
            // notice.
            return filter switch
            {
                FilterDescriptor descriptor => ConvertDescriptor<T>(descriptor, parameters, ref parameterIndex),
                CompositeFilterDescriptor composite => ConvertComposite<T>(composite, parameters, ref parameterIndex),
                _ => throw new NotSupportedException($"Filter descriptor type '{filter.GetType().Name}' is not supported.")
            };
        }

        private static string ConvertComposite<T>(
            CompositeFilterDescriptor composite,
            Dictionary<string, object?> parameters,
            ref int parameterIndex)
        {
            var clauses = new List<string>();

            foreach (var filter in composite.FilterDescriptors)
            {
                var clause = ConvertFilter<T>(filter, parameters, ref parameterIndex);
                if (!string.IsNullOrWhiteSpace(clause))
                {
                    clauses.Add(clause);
                }
            }

            // A composite whose children all reduced to nothing returns empty, and its parent
            // drops it.
            if (clauses.Count == 0)
            {
                return string.Empty;
            }

            // Any operator other than Or is treated as AND.
            var logicalOperator = composite.LogicalOperator == FilterCompositionLogicalOperator.Or ? " OR " : " AND ";
            return $"({string.Join(logicalOperator, clauses)})";
        }

        private static string ConvertDescriptor<T>(
            FilterDescriptor descriptor,
            Dictionary<string, object?> parameters,
            ref int parameterIndex)
        {
            // Member names are matched to property names ordinally, so case must match. An unknown
            // member throws rather than being skipped.
            if (!ColumnMap<T>.Columns.TryGetValue(descriptor.Member, out var columnName))
            {
                throw new ArgumentException($"Filtering by member '{descriptor.Member}' is not allowed.", nameof(descriptor));
            }

            // These operators need no value, so they return before the value check and use no
            // parameter number.
            switch (descriptor.Operator)
            {
                case FilterOperator.IsNull:
                    return $"{columnName} IS NULL";
                case FilterOperator.IsNotNull:
                    return $"{columnName} IS NOT NULL";
                case FilterOperator.IsEmpty:
                    return $"{columnName} = ''";
                case FilterOperator.IsNotEmpty:
                    return $"{columnName} <> ''";
                case FilterOperator.IsNullOrEmpty:
                    return $"({columnName} IS NULL OR {columnName} = '')";
                case FilterOperator.IsNotNullOrEmpty:
                    return $"({columnName} IS NOT NULL AND {columnName} <> '')";
            }

            // A null or zero-length string value means the filter is skipped and the counter does
            // not move. A whitespace string such as " " is still used.
            if (descriptor.Value == null || descriptor.Value is string value && value.Length == 0)
            {
                return string.Empty;
            }

            // Post-increment: the first parameter is filter0, and the shared counter then moves to
            // 1 for the next leaf.
            var parameterName = $"filter{parameterIndex++}";
            var parameterReference = "@" + parameterName;
            var filterValue = descriptor.Value;

            var datasourceClause = descriptor.Operator switch
            {
                FilterOperator.IsEqualTo => $"{columnName} = {parameterReference}",
                FilterOperator.IsNotEqualTo => $"{columnName} <> {parameterReference}",
                FilterOperator.IsLessThan => $"{columnName} < {parameterReference}",
                FilterOperator.IsLessThanOrEqualTo => $"{columnName} <= {parameterReference}",
                FilterOperator.IsGreaterThan => $"{columnName} > {parameterReference}",
                FilterOperator.IsGreaterThanOrEqualTo => $"{columnName} >= {parameterReference}",
                FilterOperator.StartsWith => StartsWith(),
                FilterOperator.EndsWith => EndsWith(),
                FilterOperator.Contains => Contains(),
                FilterOperator.DoesNotContain => DoesNotContain(),
                FilterOperator.IsContainedIn => IsContainedIn(),
                _ => throw new NotSupportedException($"Filter operator '{descriptor.Operator}' is not supported.")
            };

            // The switch above runs first, so any local function has already rewritten filterValue
            // with its pattern before it is stored here.
            parameters.Add(parameterName, filterValue);
            return datasourceClause;

            string StartsWith()
            {
                // Pattern operators use ILIKE, which ignores case, with a backslash as the escape
                // character. That way the user's % and _ are matched as plain characters.
                filterValue = EscapeLikePattern(filterValue.ToString()!) + "%";
                return $"{columnName} ILIKE {parameterReference} ESCAPE '\\'";
            }

            string EndsWith()
            {
                filterValue = "%" + EscapeLikePattern(filterValue.ToString()!);
                return $"{columnName} ILIKE {parameterReference} ESCAPE '\\'";
            }

            string Contains()
            {
                filterValue = "%" + EscapeLikePattern(filterValue.ToString()!) + "%";
                return $"{columnName} ILIKE {parameterReference} ESCAPE '\\'";
            }

            string DoesNotContain()
            {
                filterValue = "%" + EscapeLikePattern(filterValue.ToString()!) + "%";
                return $"{columnName} NOT ILIKE {parameterReference} ESCAPE '\\'";
            }

            string IsContainedIn()
            {
                filterValue = filterValue.ToString()!;
                // This tests the reverse direction: the column value must occur inside the given
                // text, ignoring case. STRPOS returns 0 when it is not found.
                return $"STRPOS(LOWER({parameterReference}), LOWER({columnName})) > 0";
            }
        }

        /// <summary>
        /// The backslash is replaced first so that the escapes added for % and _ are not doubled.
        /// For example, 50%_x becomes 50\%\_x.
        /// </summary>
        private static string EscapeLikePattern(string value)
        {
            return value
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal);
        }

        /// <summary>
        /// A static generic class, so each T gets its own map, built once on first use and shared
        /// after that.
        /// </summary>
        private static class ColumnMap<T>
        {
            /// <summary>
            /// An invalid column name thrown from this initializer reaches callers as a
            /// TypeInitializationException. Every later use of the same T then fails the same way.
            /// </summary>
            public static readonly IReadOnlyDictionary<string, string> Columns = CreateColumnMap();

            private static IReadOnlyDictionary<string, string> CreateColumnMap()
            {
                return typeof(T)
                    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .ToDictionary(
                        property => property.Name,
                        GetColumnName,
                        StringComparer.Ordinal);
            }

            private static string GetColumnName(PropertyInfo property)
            {
                var attribute = property.GetCustomAttribute<PsqlColumnNameAttribute>();
                // A PsqlColumnNameAttribute overrides the property name; without one, the property
                // name is used as is.
                var columnName = attribute?.ColumnName ?? property.Name;

                if (!IsValidIdentifier(columnName))
                {
                    throw new InvalidOperationException(
                        $"PostgreSQL column name '{columnName}' on '{typeof(T).Name}.{property.Name}' is invalid.");
                }

                return columnName;
            }

            private static bool IsValidIdentifier(string identifier)
            {
                // The first character must be a letter or an underscore, and the rest letters,
                // digits or underscores. char.IsLetter also accepts non-ASCII letters. For
                // example, "user_name" is valid and "2col" is not.
                if (string.IsNullOrEmpty(identifier) || (!char.IsLetter(identifier[0]) && identifier[0] != '_'))
                {
                    return false;
                }

                return identifier.Skip(1).All(character => char.IsLetterOrDigit(character) || character == '_');
            }
        }
    }
}
