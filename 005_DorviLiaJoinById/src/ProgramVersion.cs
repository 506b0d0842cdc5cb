/*
 * Holds the fixed version record for this program, built once as a static StaticVersionInfo under
 * log name JoinById.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.JoinById;

public static class ProgramVersion
{
    public static StaticVersionInfo Version =
        new StaticVersionInfo(ProgramLogName: "JoinById",
                              MajorVersion: "40.40.832" ,
                              CommitId: "9261f9ec5",
                              Ga: "GA");
}
