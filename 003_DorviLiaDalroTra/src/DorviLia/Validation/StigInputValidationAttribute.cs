/*
 * Rejects input by walking a value and testing every string it reaches against three regular
 * expressions. Only tab, line feeds and printable ASCII are allowed, and no '..' path segment or
 * opening or closing script, iframe, object, embed, style, link or meta tag may appear. IsValid
 * starts the walk with the display name as the path. TryFindInvalidInput recurses through
 * enumerables and read-write public properties, extends the path at each step and stops at the
 * first failing string.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DorviLia.Validation;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true)]
public sealed class StigInputValidationAttribute : ValidationAttribute
{
    public const string AllowedCharactersPattern = @"\A[\u0009\u000A\u000D\u0020-\u007E]*\z";
    /// <summary>
    /// Matches '..' only as a whole segment: '../x' and 'a\..' fail, while 'file..txt' and '...'
    /// pass.
    /// </summary>
    public const string PathTraversalPattern = @"(?:\A|[/\\])\.\.(?:[/\\]|\z)";
    /// <summary>
    /// Because of \b, '&lt;link' and '&lt; /STYLE' match but '&lt;linked' does not.
    /// </summary>
    public const string ExecutableMarkupPattern = @"<\s*/?\s*(?:script|iframe|object|embed|style|link|meta)\b";

    private static readonly Regex AllowedCharacters = new(AllowedCharactersPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex PathTraversal = new(PathTraversalPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ExecutableMarkup = new(ExecutableMarkupPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is null)
        {
            return ValidationResult.Success;
        }

        // Compares by reference, so a cycle or a shared object is walked only once.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        return TryFindInvalidInput(value, validationContext.DisplayName, visited, out var invalidPath)
            ? new ValidationResult($"Input validation failed for {invalidPath}.")
            : ValidationResult.Success;
    }

    private static bool TryFindInvalidInput(object value, string path, HashSet<object> visited, out string? invalidPath)
    {
        invalidPath = null;

        if (value is string text)
        {
            if (!AllowedCharacters.IsMatch(text) || PathTraversal.IsMatch(text) || ExecutableMarkup.IsMatch(text))
            {
                invalidPath = path;
                return true;
            }

            return false;
        }

        var type = value.GetType();
        // Strings are handled above and never reach the enumerable branch; value types, Type and
        // Delegate values are not inspected.
        if (type.IsValueType || value is Type or Delegate || !visited.Add(value))
        {
            return false;
        }

        if (value is IEnumerable enumerable)
        {
            var index = 0;
            foreach (var item in enumerable)
            {
                // Null items are skipped but still counted, so the reported path keeps the real
                // position, e.g. 'Clouds[2]'.
                if (item is not null && TryFindInvalidInput(item, $"{path}[{index}]", visited, out invalidPath))
                {
                    return true;
                }

                index++;
            }

            return false;
        }

        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            var propertyValue = property.GetValue(value);
            if (propertyValue is not null && TryFindInvalidInput(propertyValue, $"{path}.{property.Name}", visited, out invalidPath))
            {
                return true;
            }
        }

        return false;
    }
}
