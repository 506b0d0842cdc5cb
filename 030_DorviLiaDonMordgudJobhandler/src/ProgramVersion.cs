/*
 * Holds the static version record that Program passes to the startup helper and logger.
 */
using DorviLia.Core.Library.Log;

namespace DorviLia.DonMordgudJobhandler
{
    public static class ProgramVersion
    {
        public static StaticVersionInfo Version = new StaticVersionInfo("DonmordgudJobHandler", "40.40.832", "9261f9ec5", "GA");
    }
}
