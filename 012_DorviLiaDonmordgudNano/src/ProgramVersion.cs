/*
 * Holds the version info that Program registers and hands to startup and logging.
 */
using DorviLia.Core.Library.Log;



namespace DorviLia.DonmordgudNano;



public static class ProgramVersion

{

    public static StaticVersionInfo Version = new StaticVersionInfo("DonmordgudNano", "40.40.832", "9261f9ec5", "GA");

}
