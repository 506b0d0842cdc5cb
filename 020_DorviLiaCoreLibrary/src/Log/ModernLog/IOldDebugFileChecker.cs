/*
 * Debug-file existence, polled by OldDebugModeChangedNotifier on every check.
 */
namespace DorviLia.Core.Library.Log.ModernLog;

public interface IOldDebugFileChecker
{
    bool FileExists { get; }
}
