/*
 * Holds the program's fixed version record, which Main passes to the startup helper.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.FC.ServiceProviderAPI;

public static class ProgramVersion
{
    public static StaticVersionInfo Version = new StaticVersionInfo(
        "FC_service_provider_API",
        "40.40.832",
        "9261f9ec5",
        "GA"
    );
}
