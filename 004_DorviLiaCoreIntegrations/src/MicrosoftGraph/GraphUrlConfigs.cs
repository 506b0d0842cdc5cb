namespace DorviLia.Core.Integrations.MicrosoftGraph;

/// <summary>
/// The Graph API host (without the version; clients add "/v1.0" and scopes "/.default") and the
/// sign-in host of one Microsoft cloud.
/// </summary>
public class GraphUrlConfig
{
    public string ApiUrl { get; set; }

    public string AuthUrl { get; set; }
}

/// <summary>
/// The Graph API and sign-in addresses of each cloud in GraphEnvironment.
/// </summary>
public static class GraphUrlConfigs
{
    public static GraphUrlConfig GRAPH => new GraphUrlConfig { ApiUrl = "https://graph.microsoft.com", AuthUrl = "https://login.microsoftonline.com" };

    public static GraphUrlConfig US_GOV_L4_GRAPH => new GraphUrlConfig { ApiUrl = "https://graph.microsoft.us", AuthUrl = "https://login.microsoftonline.us" };

    public static GraphUrlConfig US_GOV_L5_DOD_GRAPH => new GraphUrlConfig { ApiUrl = "https://dod-graph.microsoft.us", AuthUrl = "https://login.microsoftonline.us" };
}
