/*
 * Mutable container for a call-state history string and three boolean flags, which default to null
 * and false.
 */
namespace DorviLia.FC.Library;

public class CallDetails
{
    public string CallStateHistory { get; set; }
    public bool HangupPressed { get; set; }
    public bool DisconnectedFromMeetingService { get; set; }
    public bool ZeroHeartbeats { get; set; }
}
