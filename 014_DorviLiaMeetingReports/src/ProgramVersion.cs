/*
 * Holds the static name and version info that Program passes to the startup helper and the logger.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.MeetingReports;

public static class ProgramVersion
{
    public static StaticVersionInfo Version = new("MeetingReports", "40.40.832", "9261f9ec5", "GA");
}
