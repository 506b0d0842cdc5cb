/*
 * Hosted background service that polls debug mode and raises OnDebugModeChanged when it turns on
 * or off. Debug mode counts as on if the checker reports the debug file, START_IN_DEBUG_MODE is
 * set, or a debugger is attached. The first check always raises the event, and later checks raise
 * it only on a change. Handlers run on the service's loop, and a subscriber attached after the
 * first check misses that initial state.
 */
using Microsoft.Extensions.Hosting;

namespace DorviLia.Core.Library.Log.ModernLog;

public class OldDebugModeChangedNotifier : BackgroundService, IOldDebugModeChangedNotifier
{
    private IOldDebugFileChecker _fileChecker;

    private TimeSpan? _checkingInterval;
    private bool _fileExistsLastChecked = false;
    private bool _hasDoneFirstCheck = false;

    public event EventHandler<DebugModeChangedEventArgs>? OnDebugModeChanged;

    public OldDebugModeChangedNotifier(
        IOldDebugFileChecker fileChecker,
        TimeSpan? checkingInterval = null)
    {
        _fileChecker = fileChecker;
        _checkingInterval = checkingInterval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A null value from the constructor means 15 seconds. The interval is fixed once the
            // loop starts.
            _checkingInterval ??= TimeSpan.FromSeconds(15);

            while (!stoppingToken.IsCancellationRequested)
            {
                CheckIfFileHasAppearedOrDisappeared();
                // Cancelling during the delay throws OperationCanceledException, which the filter
                // below treats as a normal stop.
                await Task.Delay((TimeSpan)_checkingInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // whew .... seems like we are closing 
        }
    }

    private void CheckIfFileHasAppearedOrDisappeared()
    {
        try
        {
            var fileExists = _fileChecker.FileExists;
            var isDueToEnvVariable = EnvironmentVariable.GetBool("START_IN_DEBUG_MODE", false);
            var isOnDueToDebugger = System.Diagnostics.Debugger.IsAttached;
            var isOn = fileExists || isDueToEnvVariable || isOnDueToDebugger;

            // For example, the states off, off, on raise the event at the first check with off,
            // skip the second, and raise it again at the third.
            if (isOn != _fileExistsLastChecked || !_hasDoneFirstCheck)
            {
                if (!_hasDoneFirstCheck) _hasDoneFirstCheck = true;
                RaiseEvent(isOn, fileExists, isDueToEnvVariable, isOnDueToDebugger);
                _fileExistsLastChecked = isOn;
            }
        }
        catch
        {
            // Any failure, including a handler that throws, resets the remembered state to off, so
            // the next check that finds debug mode on raises the event again.
            _fileExistsLastChecked = false;
        }
    }

    private void RaiseEvent(bool isOn, bool isDueToFile, bool isDueToEnvVariable, bool isOnDueToDebugger)
    {
        if (OnDebugModeChanged != null)
        {
            // When several sources are on at once, only one reason is reported, chosen in the
            // order file, then variable, then debugger.
            if (!isOn) OnDebugModeChanged?.Invoke(this, new DebugModeChangedEventArgs(false));
            else if (isDueToFile) OnDebugModeChanged?.Invoke(this, new DebugModeChangedEventArgs(true, "debug file was found"));
            else if(isDueToEnvVariable) OnDebugModeChanged?.Invoke(this, new DebugModeChangedEventArgs(true, "START_IN_DEBUG_MODE environment variable"));
            else if(isOnDueToDebugger) OnDebugModeChanged?.Invoke(this, new DebugModeChangedEventArgs(true, "debugger attached"));
        }
    }
}
