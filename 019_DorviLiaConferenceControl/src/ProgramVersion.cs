using DorviLia.Core.Library.Log;

namespace DorviLia.ConferenceControl;

public static class ProgramVersion
{
    /// <summary>
    /// Literal version identity of this build; it does not come from configuration.
    /// </summary>
    public static StaticVersionInfo Version = new StaticVersionInfo(
        "CONTROL",
        "40.41.88",
        "32386a620",
        "GA"
    );
}
