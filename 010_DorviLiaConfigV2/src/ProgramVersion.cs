/*
 * Holds one static version record for the configuration tool, created once when the type loads.
 */
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;


namespace DorviLia.ConfigV2 {

	public class ProgramVersion {

		public ProgramVersion() { }

		public static StaticVersionInfo Version = new StaticVersionInfo("configtoolV2", "40.41.88", "32386a620", "GA");

	}

}
