/*
 * Tells whether a log category is currently set to Debug or Trace for the console. It reads the
 * live filter options, so a configuration reload changes the answer without a restart.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DorviLia.Core.Library.Log.ModernLog;

public class LogModeChecker : ILogModeChecker
{
    private readonly IOptionsMonitor<LoggerFilterOptions> _options;

    public LogModeChecker(IOptionsMonitor<LoggerFilterOptions> options)
    {
        _options = options;
    }

    public bool ShouldIncludeDetails(string category)
    {
        return CallersLogLevel(category) <= LogLevel.Debug;
    }

    /// <summary>
    /// Only rules with no provider or "Console" count. The longest matching category wins. For
    /// "A.B.C", rules "A"=Debug and "A.B"=Warning pick Warning, so ShouldIncludeDetails returns
    /// false. With no match, MinLevel applies.
    /// </summary>
    private LogLevel CallersLogLevel(string category)
    {
        var filterOptions = _options.CurrentValue;

        // Find the most specific matching rule
        var rule = filterOptions.Rules
            .Where(r => r.ProviderName == null || r.ProviderName == "Console")
            .Where(r => string.IsNullOrEmpty(r.CategoryName) ||
                        r.CategoryName == category ||
                        category.StartsWith(r.CategoryName + "."))
            .OrderByDescending(r => r.CategoryName?.Length ?? 0)
            .FirstOrDefault();

        return rule?.LogLevel ?? filterOptions.MinLevel;
    }
}
