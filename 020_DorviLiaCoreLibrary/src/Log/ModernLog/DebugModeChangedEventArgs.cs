/*
 * Carries one debug-mode change: whether the override was turned on, plus an optional label for
 * what triggered it, which defaults to an empty string.
 */
using System;

namespace DorviLia.Core.Library.Log.ModernLog
{
    public class DebugModeChangedEventArgs : EventArgs
    {
        public DebugModeChangedEventArgs(bool debugModeWasTurnedOn, string triggeredBy = "")
        {
            DebugModeWasTurnedOn = debugModeWasTurnedOn;
            TriggeredBy = triggeredBy;
        }

        public bool DebugModeWasTurnedOn { get; }
        public string TriggeredBy { get; }
    }
}
