/*
 * Holds the static version info that Program passes to the startup helper and the logger.
 */
namespace DorviLia.lorravoadapter
{
    using DorviLia.Core.Library.Log;

    public static class ProgramVersion
    {
        public static StaticVersionInfo Version = new StaticVersionInfo(
               ProgramLogName: "EventProcessor",
               MajorVersion: "40.40.832",
               CommitId: "9261f9ec5",
               Ga: "GA");
    }
}
