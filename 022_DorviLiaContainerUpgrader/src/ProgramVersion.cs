/*
 * Holds the static version info that Program passes to startup and logging.
 */
namespace DorviLia.ContainerUpgrader;

using DorviLia.Core.Library.Log;

public static class ProgramVersion
{
    public static StaticVersionInfo Version = new StaticVersionInfo("ContainerUpgrader", "40.40.832", "9261f9ec5", "GA");
}
