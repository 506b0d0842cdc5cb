/*
 * Maps Microsoft.Extensions.Logging levels to Severity, from Critical to FAT down through Trace to
 * TRC. None and any other value fall back to NFO.
 */
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Library.Log.ModernLog;

public static class LogLevelMapper
{
    public static Severity ToSeverity(LogLevel logLevel) => logLevel switch
    {
        LogLevel.Critical => Severity.FAT,
        LogLevel.Error => Severity.ERR,
        LogLevel.Warning => Severity.WAR,
        LogLevel.Information => Severity.NFO,
        LogLevel.Debug => Severity.DBG,
        LogLevel.Trace => Severity.TRC,
        _ => Severity.NFO
    };
}
