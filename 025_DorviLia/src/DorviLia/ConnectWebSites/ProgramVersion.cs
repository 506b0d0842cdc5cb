/*
 * Holds the static version information that Program passes to startup and logging.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.ConnectWebSites;

    public static class ProgramVersion
    {

     public static StaticVersionInfo Version = new ("ConnectWebSites", "34.04.236", "911556163", "GA");
    }
