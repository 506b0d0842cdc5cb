namespace DorviLia.FC.Library.Models;

/// <summary>
/// The meeting types that a Connect SIP prefix names (g., f., t., z., o.). The names travel as the
/// meeting type identifier text, so they are written as callers compare them.
/// </summary>
public enum ConnectMeetingType
{
   GoogleMeet,
   FaceTime,
   Teams,
   TeamsPersonal,
   Zoom,
   OVI
}
