/*
 * Snapshot of one active gateway call, with a helper that renders a list of calls as readable
 * text.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models;

public class ActiveCall
{
    public string? GatewaycallId { get; set; }
    public string? GatewaycallActivityId { get; set; }
    public string? SipCallId { get; set; }
    public string? CalledFromSipUri { get; set; }
    public string? DialedUri { get; set; }
    public string? MeetingUrl { get; set; }
    public string? MeetingTypeIdentifier { get; set; }
    public string? MeetingId { get; set; }
    public string? EndpointDisplayName { get; set; }

    public static string ActivecallsAsText(List<ActiveCall>? callsessions)
    {
        var activecallsText = string.Empty;
        if (callsessions != null)
        {
            foreach (var item in callsessions)
            {
                // Each call yields three lines (type, meeting id and activity id; caller and name;
                // dialed URI and meeting URL) followed by a dashed separator line; a null or empty
                // list gives an empty string.
                activecallsText +=
                    $"TYPE:'{item.MeetingTypeIdentifier}', MEETINGID:'{item.MeetingId}', ACTIVITYID:{item.GatewaycallActivityId} \nFROM:'{item.CalledFromSipUri}', NAME:'{item.EndpointDisplayName}'\nTO:'{item.DialedUri}', URL:'{item.MeetingUrl}'\n---------------------------------------------------------------------------------------\n";
            }
        }

        return activecallsText;
    }


}
