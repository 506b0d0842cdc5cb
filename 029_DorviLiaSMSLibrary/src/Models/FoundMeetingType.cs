/*
 * Meeting-kind names kept as string constants, each value spelled exactly like its constant's
 * name.
 */
namespace DorviLia.SMS.Library.Models;

public static class FoundMeetingType
{
    /// <summary>
    /// Because these are const, their values are copied into calling assemblies at compile time.
    /// </summary>
    public const string LocalMeeting = "LocalMeeting";
    public const string RegEx = "RegEx";
    public const string MSTeams = "MSTeams";
    public const string OneTimeVMR = "OneTimeVMR";
    public const string MSSkype = "MSSkype";
    public const string PreProvisionedVMR = "PreProvisionedVMR";
    public const string GoogleMeet = "GoogleMeet";
    public const string CiscoWebex = "CiscoWebex";
    public const string Zoom = "Zoom";
    public const string BlueJeans = "BlueJeans";
}
