/*
 * Debug-mode change event, raised by OldDebugModeChangedNotifier, also on its first check.
 */
namespace DorviLia.Core.Library.Log.ModernLog;

public interface IOldDebugModeChangedNotifier
{
    event EventHandler<DebugModeChangedEventArgs>? OnDebugModeChanged;
}
