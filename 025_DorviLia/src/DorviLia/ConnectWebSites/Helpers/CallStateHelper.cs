using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.ConnectWebSites.Helpers;

/// <summary>
/// Static helper class to give help methods for the calls.
/// </summary>
public class CallStateHelper
{
    /// <summary>
    /// Gets a CallState based on a heartbeat.
    /// </summary>
    /// <param name="heartbeat">The heartbeat.</param>
    /// <returns></returns>
    public static CallState GetCallState(CallMonitorDataClass? heartbeat)
    {
        // With no heartbeat yet the call counts as preparing, never idle.
        if (heartbeat == null) return CallState.Preparing;
        // A pressed hangup wins over whatever state string the heartbeat reports.
        if (heartbeat.HangupPressed) return CallState.Idle;
        // Any state string not listed here falls back to Preparing.
        return heartbeat.State switch
        {
            "DisconnectedFromMeetingService" => CallState.Idle,
            "ConnectedToMeetingService" => CallState.Activeandconnected,
            _ => CallState.Preparing,
        };
    }
}
