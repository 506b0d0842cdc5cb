using System;
using System.Collections;
using System.Text;

namespace DorviLia.Core.Library.Log;

/// <summary>
/// Text for exceptions in log lines and console output.
/// </summary>
public static class ExceptionHelper
{
    /// <summary>
    /// One "Type: Message" line per exception, outermost first, each inner one (also every inner
    /// exception of an AggregateException) introduced by " ---> ". The Data entries follow each
    /// line as "  [key] = value". includeDetails adds each exception's stack trace.
    /// </summary>
    public static string GetFormattedException(Exception exception, bool includeDetails = false)
    {
        var sb = new StringBuilder();
        AppendException(sb, exception, includeDetails, string.Empty);
        return sb.ToString().TrimEnd();
    }

    private static void AppendException(StringBuilder sb, Exception exception, bool includeDetails, string prefix)
    {
        sb.AppendLine($"{prefix}{exception.GetType().FullName}: {exception.Message}");
        foreach (DictionaryEntry entry in exception.Data)
        {
            sb.AppendLine($"  [{entry.Key}] = {entry.Value}");
        }
        if (includeDetails && !string.IsNullOrWhiteSpace(exception.StackTrace))
        {
            sb.AppendLine(exception.StackTrace);
        }

        if (exception is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
            {
                AppendException(sb, inner, includeDetails, " ---> ");
            }
        }
        else if (exception.InnerException != null)
        {
            AppendException(sb, exception.InnerException, includeDetails, " ---> ");
        }
    }

    /// <summary>
    /// False for a cancellation (Ctrl-C or a stopping host), also when it comes wrapped in an
    /// AggregateException holding only cancellations, so a normal stop does not look like a failure.
    /// </summary>
    public static bool ShouldLogException(Exception exception)
    {
        if (exception is OperationCanceledException)
        {
            return false;
        }
        if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
        {
            return aggregate.InnerExceptions.Any(ShouldLogException);
        }
        return true;
    }

    /// <summary>
    /// Adds a value to the exception's Data. A key that is already there gets " (2)", " (3)" and so
    /// on, so no earlier value is overwritten.
    /// </summary>
    public static void AddData_withUniqueKey(this Exception exception, string key, object value)
    {
        var uniqueKey = key;
        for (int i = 2; exception.Data.Contains(uniqueKey); i++)
        {
            uniqueKey = $"{key} ({i})";
        }
        exception.Data[uniqueKey] = value;
    }
}
