/*
 * Holds quick-connect settings: two flags, plus a theme suffix and an identifier that may be null.
 */
namespace DorviLia.Appliance.Core.Library.Connect;

public class QuickConnectInfo
{
    public bool IsQuickConnect { get; set; }
    public string? QuickConnectThemeSuffix { get; set; }
    public string? QuickConnectIdentifier { get; set; }
    public bool IsStaticMeeting { get; set; }
}
