/*
 * Holds the static version information that is passed to the startup helper and the logger at
 * startup.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.FC.ResourceManagerAPI;

public static class ProgramVersion
{
    public static StaticVersionInfo Version = new StaticVersionInfo("ResourceManagerAPI",
                                                             "34.04.236",
                                                             "911556163",
                                                             "GA");
}
