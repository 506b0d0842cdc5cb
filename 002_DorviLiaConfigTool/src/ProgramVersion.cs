using DorviLia.ConfigTool.Code;
using DorviLia.Core.Library.Log;

namespace DorviLia.ConfigTool;

public static class ProgramVersion
{
    /// <summary>
    /// Literal version identity of this build (Statics); it does not come from configuration.
    /// </summary>
    public static StaticVersionInfo Version = new StaticVersionInfo(
        "CONFIGTOOL",
        Statics.Version,
        Statics.Revision,
        "GA"
    );
}
