using System.Runtime.CompilerServices;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Core.Library.Log;

public static class JalviviaLoggerExtensions
{
    /// <summary>
    /// The Jalvivia logging calls in the form logger.Jalvivia().Warning(...). The calling member's
    /// name is taken here, so the lines name the same method as the JalviviaX calls do.
    /// </summary>
    public static JalviviaLogger Jalvivia(this ILogger logger, [CallerMemberName] string methodName = null!)
    {
        return new JalviviaLogger(logger, methodName);
    }
}

public class JalviviaLogger
{
    private readonly ILogger _logger;
    private readonly string _methodName;

    public JalviviaLogger(ILogger logger, string methodName)
    {
        _logger = logger;
        _methodName = methodName;
    }

    public void Debug(string message, object[]? args = null) => _logger.JalviviaDebug(message, args, _methodName);

    public void Information(string message, object[]? args = null) => _logger.JalviviaInformation(message, args, _methodName);

    public void Warning(string message, object[]? args = null) => _logger.JalviviaWarning(message, args, _methodName);

    public void Warning(Exception exception, string? message = null, object[]? args = null) => _logger.JalviviaWarning(exception, message, args, _methodName);

    public void Error(string message, object[]? args = null) => _logger.JalviviaError(message, args, _methodName);

    public void Error(Exception exception, string? message = null, object[]? args = null) => _logger.JalviviaError(exception, message, args, _methodName);
}
