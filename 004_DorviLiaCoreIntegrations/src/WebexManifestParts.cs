using Newtonsoft.Json;

namespace DorviLia.Core.Integrations;

/// <summary>The xAPI statuses, commands and events an integration manifest asks access to.</summary>
public class XapiAccessKeys
{
    [JsonProperty("status")]
    public List<string> Status { get; set; }

    [JsonProperty("commands")]
    public List<string> Commands { get; set; }

    [JsonProperty("events")]
    public List<string> Events { get; set; }
}

/// <summary>The webhook of an integration manifest.</summary>
public class WebexWebhook
{
    [JsonProperty("targetUrl")]
    public string TargetUrl { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }
}

/// <summary>The customer organisation an integration was activated for.</summary>
public class WebexCustomer
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }
}
