using DorviLia.Core.Library.Log;

namespace DorviLia.lorravo;
/// <summary>
/// This file is autodeploy.  We need the current build number.
/// </summary>
public static class ProgramVersion
{
    /// <summary>
    /// Single version source, used by the startup helper, logger setup and heartbeat config.
    /// </summary>
    public static StaticVersionInfo Version = new StaticVersionInfo("LorraVo", "40.40.832", "9261f9ec5", "GA");
}
