/*
 * Logging helpers that attach the caller's method name to every entry. With a logger, each
 * Jalvivia method opens a scope holding a MethodName key, which the compiler fills in through
 * CallerMemberName. The entry is logged at that method's level, and the scope closes after that
 * single call. These are extension methods, so they can also be invoked on a null ILogger. In that
 * case RawManualLogWrite prints a framed message to the console instead. The exception overloads
 * use the exception's message when no message text is given.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Library.Log.ModernLog;

public static class LoggerMethodnameExtensions
{
    /// <summary>
    /// The else pairs with the null check, not with the using, so only a null logger reaches the
    /// console path. Leave methodName unset so the compiler supplies it.
    /// </summary>
    public static void JalviviaTrace(this ILogger logger, string message, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogTrace(message, args);
        else
            RawManualLogWrite(null, message, args, methodName);
    }

    public static void JalviviaDebug(this ILogger logger, string message, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogDebug(message, args);
        else
            RawManualLogWrite(null, message, args, methodName);
    }

    public static void JalviviaInformation(this ILogger logger, string message, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogInformation(message, args);
        else
            RawManualLogWrite(null, message, args, methodName);
    }

    public static void JalviviaWarning(this ILogger logger, string message, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogWarning(message, args);
        else
            RawManualLogWrite(null, message, args, methodName);
    }

    /// <summary>
    /// A null or whitespace message is replaced by exception.Message before logging. The console
    /// path applies the same fallback only for a null message.
    /// </summary>
    public static void JalviviaWarning(this ILogger logger, Exception exception, string? message = null, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogWarning(exception, string.IsNullOrWhiteSpace(message) ? exception.Message : message, args);
        else
            RawManualLogWrite(exception, message, args, methodName);
    }

    public static void JalviviaError(this ILogger logger, Exception exception, string? message = null, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogError(exception, string.IsNullOrWhiteSpace(message) ? exception.Message : message, args);
        else
            RawManualLogWrite(exception, message, args, methodName);
    }

    public static void JalviviaError(this ILogger logger, string message, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogError(message, args);
        else
            RawManualLogWrite(null, message, args, methodName);
    }

    public static void JalviviaCritical(this ILogger logger, Exception? exception, string? message = null, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogCritical(exception, string.IsNullOrWhiteSpace(message) ? exception!.Message : message, args);
        else
            RawManualLogWrite(exception, message, args, methodName);
    }

    public static void JalviviaCritical(this ILogger logger, string message, object[]? args = null, [CallerMemberName] string methodName = null!)
    {
        if (logger != null)
            using (logger.BeginScope(new Dictionary<string, object> { ["MethodName"] = methodName }))
                logger.LogCritical(message, args);
        else
            RawManualLogWrite(null, message, args, methodName);
    }

    /// <summary>
    /// Prints one console block: the UTC time, class, method and text, followed by optional JSON of
    /// the args and the formatted exception, each set off by a blank line.
    /// </summary>
    private static void RawManualLogWrite(Exception? exception, string? message, object[]? args, string methodName)
    {
        string className = TryTakeOutCaller(methodName);
        // For example, new object[] { 1, "a" } is serialized as [1,"a"].
        var argsStr = args == null ? string.Empty : $"{Environment.NewLine}{Environment.NewLine}[ARGS OBJECT SENT TO LOGGER]{Environment.NewLine}{JsonSerializer.Serialize(args)}";
        var exceptionStr = exception == null ? string.Empty : Environment.NewLine + Environment.NewLine + ExceptionHelper.GetFormattedException(exception, true);
        Console.WriteLine($"""
            ---------------------------------------------------------------------------
            THIS MESSAGE IS WRITTEN TO CONSOLE WITHOUT LOGGER SINCE THE LOGGER WAS NULL
            Root cause is likely some issue with host builder/dependency injection
            ---------------------------------------------------------------------------
            {DateTime.UtcNow.ToLongTimeString()}|{className}|{methodName}|{message ?? exception!.Message}{argsStr}{exceptionStr}
            ---------------------------------------------------------------------------
            """);
    }

    /// <summary>
    /// Finds the caller's class from the stack. Skipping three frames drops this method,
    /// RawManualLogWrite and the Jalvivia method, so the first frame left is the caller.
    /// </summary>
    private static string TryTakeOutCaller(string callingMethodName)
    {
        try
        {
            // Each stack trace line starts with "   at ", six characters. For "   at
            // My.Ns.Foo.Bar(String s)" and method "Bar", dropping those six and cutting before
            // ".Bar" leaves "My.Ns.Foo".
            var callers = new StackTrace(3).ToString().Substring(6);
            return callers.Substring(0, callers.IndexOf("." + callingMethodName));
        }
        catch
        {
            // Reached when the trace is too short or the method name is not found, since Substring
            // then throws.
            return "UNABLE-TO-DETECT-CLASS-THAT-TRIED-TO-LOG";
        }
    }
}
