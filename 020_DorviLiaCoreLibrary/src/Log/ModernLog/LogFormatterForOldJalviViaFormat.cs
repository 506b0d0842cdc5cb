using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DorviLia.Core.Library.Log.ModernLog
{
    /// <summary>
    /// Writes
    /// '|&lt;severity&gt;|&lt;key&gt;|&lt;version&gt;[-&lt;tag&gt;]|&lt;category&gt;[|&lt;method&gt;]|&lt;message&gt;',
    /// optionally prefixed with the UTC time.
    /// </summary>
    public class LogFormatterForOldJalviViaFormat : ConsoleFormatter
    {
        ILogModeChecker _callersLogLevelChecker;
        ILogTextWriter? _overriddenRawWriter;

        // A way to reference our formatter
        public const string FormatterName = "JalviViaFormat";
        private readonly string _releaseInfoSegment;

        public LogFormatterForOldJalviViaFormat(IVersionInfo versionInfo, ILogModeChecker callersLogLevelChecker, ILogTextWriter? overriddenRawWriter = null)
            : base(FormatterName)
        {
            _callersLogLevelChecker = callersLogLevelChecker;
            // When set, this writer receives every line instead of the console logger's
            // TextWriter.
            _overriddenRawWriter = overriddenRawWriter;
            // Built once here, so changes to the version info after construction never appear in
            // the lines.
            _releaseInfoSegment = CreateReleaseText(versionInfo);
        }

        /// <summary>
        /// Writes the log message in the old JalviVia format.
        /// </summary>
        public override void Write<TState>(in Microsoft.Extensions.Logging.Abstractions.LogEntry<TState> logEntry, IExternalScopeProvider scopeProvider, TextWriter textWriter)
        {
            // When an exception is thrown during logging - message is an empty string
            // When exception is thrown within the method we try to log, we parse the message out of the log state,
            // which is a state top-level in the logging framwork, so when the logging internally, within the log framewark
            // when it logs messages about itself (like debug logs), the state Type is not the type you expect. In that case, the string.Empty is used.

            string message = logEntry.Formatter.Invoke(logEntry.State, logEntry.Exception);
            // Exception text replaces a blank message, otherwise it goes on the next line. Whether
            // details are included is decided per category.
            if (logEntry.Exception != null)
            {
                bool shouldIncludeDetails = _callersLogLevelChecker.ShouldIncludeDetails(logEntry.Category);

                if (string.IsNullOrWhiteSpace(message))
                {
                    message = ExceptionHelper.GetFormattedException(logEntry.Exception, shouldIncludeDetails);
                }
                else
                {
                    message = message + Environment.NewLine + ExceptionHelper.GetFormattedException(logEntry.Exception, shouldIncludeDetails);
                }
            }

            var methodName = GetMethodName(scopeProvider);
            var severity = LogLevelMapper.ToSeverity(logEntry.LogLevel);
            var rawLogString = GenerateRawLogString(_releaseInfoSegment, logEntry.Category, methodName, message, severity);
            if (_overriddenRawWriter != null) _overriddenRawWriter.WriteLine(rawLogString);
            else textWriter.WriteLine(rawLogString);
        }

        /// <summary>
        /// Creates the log line that will be written to the console/file.
        /// </summary>
        public static string GenerateRawLogString(string releaseInfoSegment, string category, string? methodName,
            string message, Severity severity)
        {
            // Example: release "|App|1.2-beta", category "Svc", method "Run", message "x" gives
            // "|<severity>|App|1.2-beta|Svc|Run|x". Without a method:
            // "|<severity>|App|1.2-beta|Svc|x".
            var methodNameSegment = methodName != null ? $"|{methodName}" : string.Empty;
            var rawLogString =
                $"|{severity.ToString()}{releaseInfoSegment}|{category}{methodNameSegment}|{message}";

            // The variable is read on every line. Any non-blank value, or an attached debugger,
            // adds a time-of-day prefix with no date, in the current culture's format.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PREFIX_LOGLINES_WITH_TIMESTAMP"))
                && false == Debugger.IsAttached)
            {
                return rawLogString;
            }

            return DateTime.UtcNow.ToLongTimeString() + rawLogString;
        }

        private static string CreateReleaseText(IVersionInfo versionInfo)
        {
            var softwareKey = versionInfo.GetSoftwareKey();
            var version = versionInfo.GetVersion();
            // Only the exact, case-sensitive "GA" drops the suffix. For example, version 1.2 with
            // type "beta" gives "|key|1.2-beta".
            var releaseType = versionInfo.GetReleaseType() == "GA" ? string.Empty : $"-{versionInfo.GetReleaseType()}";
            return $"|{softwareKey}|{version}{releaseType}";
        }

        private string? GetMethodName(IExternalScopeProvider scopeProvider)
        {
            string? methodName = null;

            if (scopeProvider != null)
            {
                // Scopes are visited from outermost to innermost and each match overwrites the
                // last, so the innermost MethodName wins. Only IEnumerable<KeyValuePair<string,
                // object>> scopes with a non-null value count.
                scopeProvider.ForEachScope<object?>((scope, state) =>
                {
                    if (scope is IEnumerable<KeyValuePair<string, object>> scopeItems)
                    {
                        var methodNameEntry = scopeItems.FirstOrDefault(p => p.Key == "MethodName");
                        if (methodNameEntry.Value != null)
                        {
                            methodName = methodNameEntry.Value.ToString();
                        }
                    }
                }, null);
            }

            return methodName;
        }
    }
}
