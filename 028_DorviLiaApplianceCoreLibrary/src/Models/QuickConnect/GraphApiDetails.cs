/*
 * Graph API base address and scopes; Scopes holds one string that contains both space-separated
 * scopes.
 */
namespace DorviLia.Appliance.Core.Library.Models.QuickConnect;

public class GraphApiDetails
{
    public string BaseUrl = "https://graph.microsoft.com/v1.0";
    public string[] Scopes = { "Calendars.Read User.Read" };

    public GraphApiDetails()
    {
    }
}
