/*
 * Supplies the fixed version information passed to startup and logger setup in Program.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.SetupTools
{
    public static class ProgramVersion
    {
        public static StaticVersionInfo Version = new StaticVersionInfo("Donmordgud", "40.40.832", "9261f9ec5", "GA");
    }
}
