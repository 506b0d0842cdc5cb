/*
 * Holds the static version information that Program passes to logging, startup and heartbeat.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.EndpointLogistics;

public static class ProgramVersion
{

    public static StaticVersionInfo Version = new StaticVersionInfo("EndpointLogistics", "40.40.832", "9261f9ec5", "GA");

}
