/*
 * Runtime settings for the QuickConnect service, with local defaults. PersistedFolder reads the
 * PERSISTED_FOLDER environment variable each time an instance is built and falls back to
 * /persisted. The RabbitMQ and Azure AD credential objects start null, while GraphApiDetails is
 * created up front.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.Models.QuickConnect;

public class GoConfig
{
    public string QuickConnectAddress { get; set; } = "localhost:5000";
    public string SipDomain { get; set; } = "sipdomain.example";
    public RabbitMqCredentials RabbitMqCredentials { get; set; }
    public GraphApiDetails GraphApiDetails = new GraphApiDetails();
    public AzureAdCredentials AzureAdCredentials { get; set; }
    public string CustomBannerText { get; set; } = "";
    public string PersistedFolder = Environment.GetEnvironmentVariable("PERSISTED_FOLDER") ?? "/persisted";
    public List<string> AuthorizedDomains = new List<string>();
    public bool IsComponentTestMode { get; set; }
    public string StaticTeamsMeetingUrl { get; set; } = "";
    public string StaticZoomMeetingUrl { get; set; } = "";
    public string StaticGoogleMeetsMeetingUrl { get; set; } = "";
}
